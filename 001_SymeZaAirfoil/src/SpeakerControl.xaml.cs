using SymeZa.AirTunes;
using SymeZa.Epidermis;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SymeZa.Airfoil {
  /// <summary>
  /// Interaction logic for SpeakerControl.xaml
  /// </summary>
  public partial class SpeakerControl : UserControl {
    SpeakerControlViewModel         _viewModel;

    public SpeakerControl () {
      InitializeComponent();
      
      DataContextChanged += OnDataContextChanged;
    }

    void OnDataContextChanged (object sender, DependencyPropertyChangedEventArgs e) {
      // Only a SpeakerControlViewModel is picked up. Any other data context leaves the previous
      // view model in place.
      if (e.NewValue is SpeakerControlViewModel) {
        _viewModel = (SpeakerControlViewModel)e.NewValue;
        _viewModel.PropertyChanged += OnPropertyChanged;
        _viewModel.AppSettings.PropertyChanged += OnAppSettingsChanged;
        // Paints from the current state at once, because property changes only report later
        // updates.
        UpdateVolumeControlVisibility();
        OnSpeakerStateChanged();
        OnIsMutedChanged();
      }
    }

    void OnAppSettingsChanged (object sender, PropertyChangedEventArgs e) {
      if (e.PropertyName == "Audio_LinkVolume") {
        // Invoke runs the update on this control's UI thread, whichever thread changed the
        // setting.
        Dispatcher.Invoke(UpdateVolumeControlVisibility);
      }
    }

    /// <summary>
    /// Local outputs never show mute or volume. With linked volume, the per-speaker mute and slider
    /// give way to the "linked" label.
    /// </summary>
    void UpdateVolumeControlVisibility () {
      if (_viewModel.TheSpeaker.SpeakerType == AudioDestinationType.Local) {
        btnMute.Visibility = Visibility.Collapsed;
        volumeSlider.Visibility = Visibility.Collapsed;
        lblLinked.Visibility = Visibility.Collapsed;
      } else if (_viewModel.AppSettings.Audio_LinkVolume) {
        btnMute.Visibility = Visibility.Collapsed;
        volumeSlider.Visibility = Visibility.Collapsed;
        lblLinked.Visibility = Visibility.Visible;
      } else {
        btnMute.Visibility = Visibility.Visible;
        volumeSlider.Visibility = Visibility.Visible;
        lblLinked.Visibility = Visibility.Collapsed;
      }
    }

    void OnVolumeMouseWheel(object sender, MouseWheelEventArgs e) {
      if (_viewModel == null) {
        return;
      }

      // One wheel notch forward gives a Delta of 120, so dV is -0.01 and the volume drops by 0.01.
      // One notch back raises it by 0.01.
      float dV = e.Delta / -12000f;
      _viewModel.Volume += dV;
    }

    /// <summary>
    /// SpeakerState and IsEnabled both repaint the transmit button.
    /// </summary>
    void OnPropertyChanged(object sender, PropertyChangedEventArgs e) {
      if (e.PropertyName == "IsMuted") {
        OnIsMutedChanged();
      } else if (e.PropertyName == "SpeakerState") {
        OnSpeakerStateChanged();
      } else if (e.PropertyName == "IsEnabled") {
        OnSpeakerStateChanged();
      }
    }

    /// <summary>
    /// Runs on the UI thread through Dispatcher.Invoke. States not listed below leave the button
    /// images unchanged.
    /// </summary>
    void OnSpeakerStateChanged () {
      Dispatcher.Invoke(() => {
        if (_viewModel == null) {
          return;
        }
        // A disabled speaker takes precedence over any connection state and shows the disabled
        // image in every button state.
        if (!_viewModel.IsEnabled) {
          btnTransmit.SetValue(ImageButtonExtensions.NormalImageSourceProperty,       FindResource("TransmitButtonDisabled"));
          btnTransmit.SetValue(ImageButtonExtensions.PressedImageSourceProperty,      FindResource("TransmitButtonDisabled"));
          btnTransmit.SetValue(ImageButtonExtensions.HoverImageSourceProperty,        FindResource("TransmitButtonDisabled"));
          btnTransmit.SetValue(ImageButtonExtensions.DisabledImageSourceProperty,     FindResource("TransmitButtonDisabled"));
          return;
        }
        if (_viewModel.SpeakerState == ConnectionState.Disconnected || _viewModel.SpeakerState == ConnectionState.Disabled) {
          btnTransmit.SetValue(ImageButtonExtensions.NormalImageSourceProperty,       FindResource("TransmitButton"));
          btnTransmit.SetValue(ImageButtonExtensions.PressedImageSourceProperty,      FindResource("TransmitButtonPressed"));
          btnTransmit.SetValue(ImageButtonExtensions.HoverImageSourceProperty,        FindResource("TransmitButton"));
          btnTransmit.SetValue(ImageButtonExtensions.DisabledImageSourceProperty,     FindResource("TransmitButton"));
        } else if (_viewModel.SpeakerState == ConnectionState.Connected) {
          btnTransmit.SetValue(ImageButtonExtensions.NormalImageSourceProperty,       FindResource("TransmitButtonOn"));
          btnTransmit.SetValue(ImageButtonExtensions.PressedImageSourceProperty,      FindResource("TransmitButtonOnPressed"));
          btnTransmit.SetValue(ImageButtonExtensions.HoverImageSourceProperty,        FindResource("TransmitButtonOn"));
          btnTransmit.SetValue(ImageButtonExtensions.DisabledImageSourceProperty,     FindResource("TransmitButtonOn"));
        } else if (_viewModel.SpeakerState == ConnectionState._ReverseConnectPending) {
          btnTransmit.SetValue(ImageButtonExtensions.NormalImageSourceProperty,       FindResource("TransmitButtonOnPressed"));
          btnTransmit.SetValue(ImageButtonExtensions.PressedImageSourceProperty,      FindResource("TransmitButtonOnPressed"));
          btnTransmit.SetValue(ImageButtonExtensions.HoverImageSourceProperty,        FindResource("TransmitButtonOnPressed"));
          btnTransmit.SetValue(ImageButtonExtensions.DisabledImageSourceProperty,     FindResource("TransmitButtonOnPressed"));
         } else if (_viewModel.SpeakerState == ConnectionState._Connecting) {
          btnTransmit.SetValue(ImageButtonExtensions.NormalImageSourceProperty,       FindResource("TransmitButtonOnPressed"));
          btnTransmit.SetValue(ImageButtonExtensions.PressedImageSourceProperty,      FindResource("TransmitButtonOnPressed"));
          btnTransmit.SetValue(ImageButtonExtensions.HoverImageSourceProperty,        FindResource("TransmitButtonOnPressed"));
          btnTransmit.SetValue(ImageButtonExtensions.DisabledImageSourceProperty,     FindResource("TransmitButtonOnPressed"));
        }
      });
    }

    void OnIsMutedChanged () {
      Dispatcher.Invoke(() => {
        // All four image states are set in each branch, so hover or disabled never shows the other
        // mute state's image.
        if (_viewModel.IsMuted) {
          btnMute.SetValue(ImageButtonExtensions.NormalImageSourceProperty,           FindResource("ImgVolumeMuted"));
          btnMute.SetValue(ImageButtonExtensions.PressedImageSourceProperty,          FindResource("ImgVolumeMutedPressed"));
          btnMute.SetValue(ImageButtonExtensions.HoverImageSourceProperty,            FindResource("ImgVolumeMuted"));
          btnMute.SetValue(ImageButtonExtensions.DisabledImageSourceProperty,         FindResource("ImgVolumeMuted"));
        } else {
          btnMute.SetValue(ImageButtonExtensions.NormalImageSourceProperty,           FindResource("ImgVolume"));
          btnMute.SetValue(ImageButtonExtensions.PressedImageSourceProperty,          FindResource("ImgVolumePressed"));
          btnMute.SetValue(ImageButtonExtensions.HoverImageSourceProperty,            FindResource("ImgVolume"));
          btnMute.SetValue(ImageButtonExtensions.DisabledImageSourceProperty,         FindResource("ImgVolume"));
        }
      });
    }
  }
}
