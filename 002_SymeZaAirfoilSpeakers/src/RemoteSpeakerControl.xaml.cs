/*
 * Switches the transmit button's image set to follow the IsConnected flag of the bound view model.
 * When a view model becomes the data context, the control subscribes to its PropertyChanged and
 * applies the images at once. Later IsConnected notifications apply them again. Every update goes
 * through the button's dispatcher, so notifications raised on other threads still change the
 * button on its own thread.
 */
using System.Windows.Controls;

namespace SymeZa.AirfoilSpeakers {
	public partial class RemoteSpeakerControl : UserControl {
		public RemoteSpeakerControl() {
			InitializeComponent();

			DataContextChanged += OnDataContextChanged;
		}
		
		void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
			// A cleared context skips both the subscription and the image update.
			if (e.NewValue == null) {
				return;
			}

			((RemoteSpeakerControlViewModel) e.NewValue).PropertyChanged += OnPropertyChanged;

			OnConnectivityChanged();
		}

		void OnConnectivityChanged() {
			btnTransmit.Dispatcher.Invoke(
				() => {
					// Leaves the images unchanged when the context is not the expected view model.
					if ( !(DataContext is RemoteSpeakerControlViewModel)) {
						return;
					}

					if (((RemoteSpeakerControlViewModel) DataContext).IsConnected) {
						// Hover and Disabled reuse the normal image; only the pressed state has
						// its own resource.
						btnTransmit.SetValue(Epidermis.ImageButtonExtensions.NormalImageSourceProperty, FindResource("TransmitButtonOn"));
						btnTransmit.SetValue(Epidermis.ImageButtonExtensions.HoverImageSourceProperty, FindResource("TransmitButtonOn"));
						btnTransmit.SetValue(Epidermis.ImageButtonExtensions.PressedImageSourceProperty, FindResource("TransmitButtonOnPressed"));
						btnTransmit.SetValue(Epidermis.ImageButtonExtensions.DisabledImageSourceProperty, FindResource("TransmitButtonOn"));
					}
					else {
						btnTransmit.SetValue(Epidermis.ImageButtonExtensions.NormalImageSourceProperty, FindResource("TransmitButton"));
						btnTransmit.SetValue(Epidermis.ImageButtonExtensions.HoverImageSourceProperty, FindResource("TransmitButton"));
						btnTransmit.SetValue(Epidermis.ImageButtonExtensions.PressedImageSourceProperty, FindResource("TransmitButtonPressed"));
						btnTransmit.SetValue(Epidermis.ImageButtonExtensions.DisabledImageSourceProperty, FindResource("TransmitButton"));
					}
				});
		}

		void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
			// Compares the property name as a literal string, so other notifications leave the
			// images alone.
			if (e.PropertyName != "IsConnected") {
				return;
			}

			OnConnectivityChanged();
		}
	}
}
