using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SymeZa.AirTunes;
using SymeZa.AirTunes.Net;
using System.Net.Sockets;
using SymeZa.Epidermis;
using SymeZa.Neurotransmitter;

namespace SymeZa.Airfoil
{
  /// <summary>
  /// Interaction logic for SpeakerControl.xaml
  /// </summary>
  internal partial class SpeakerControl : UserControl
  {
		public static readonly RoutedEvent TransmitButtonClickedEvent = EventManager.RegisterRoutedEvent("TransmitButtonClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SpeakerControl));
		public static readonly RoutedEvent SpeakerStateChangedEvent = EventManager.RegisterRoutedEvent("SpeakerStateChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SpeakerControl));

		public event RoutedEventHandler TransmitButtonClicked {
			add { AddHandler(TransmitButtonClickedEvent, value); }
			remove { RemoveHandler(TransmitButtonClickedEvent, value); }
		}
		public event RoutedEventHandler SpeakerStateChanged {
			add { AddHandler(SpeakerStateChangedEvent, value); }
			remove { RemoveHandler(SpeakerStateChangedEvent, value); }
		}

		private Speaker _speaker;
		private SpeakerState _currentState;
		private bool _isVolumeLinked;
		private bool _isMuted;
		private bool _ignoreVolumeChange;
		private float _preLinkVolume;
		private float _preMuteVolume;

		public Visibility DividerVisibility {
			get { return speakerDivider.Visibility; }
			set { speakerDivider.Visibility = value; }
		}

		public bool IsVolumeLinked {
			get { return _isVolumeLinked; }
			set {
				_isVolumeLinked = value;

				// Runs synchronously on the UI thread because the callers may be off it; the
				// slider and link image can only be touched there, and Invoke keeps the saved
				// volume in step before the setter returns.
				linkImage.Dispatcher.Invoke(new Action(() => {
					if (_isVolumeLinked) {
						_preLinkVolume = Speaker.Volume; //Save our pre-link volume so we can restore it when we unlink from the master.
						linkImage.Visibility = Visibility.Visible;
					}
					else {
                        // On unlinking, only lowers the volume back to the saved level; a volume
                        // at or below it is kept, and a saved value of 0 never restores, so
                        // unlinking cannot silence the speaker.
                        if (Speaker.Volume > _preLinkVolume && _preLinkVolume > 0)
                        {
						    Speaker.Volume = _preLinkVolume;
                        }
						linkImage.Visibility = Visibility.Hidden;
					}
					volumeSlider.IsEnabled = !_isVolumeLinked;
					UpdateVolumeLevel();
				}));
			}
		}

		public bool IsMuted {
			get { return _isMuted; }
			set {
				_isMuted = value;
				if (_isMuted) {
					// Saved before the slider moves to 0, because setting the slider writes 0
					// through to Speaker.Volume via volumeSlider_ValueChanged.
					_preMuteVolume = Speaker.Volume;
					volumeSlider.Value = 0;
				}
				else {
					// Writing the slider pushes the saved volume back to the speaker through
					// volumeSlider_ValueChanged.
					volumeSlider.Value = _preMuteVolume;
				}
				// The slider stays disabled while either muted or linked, so both settings must be
				// false before the user can drag it.
				volumeSlider.IsEnabled = !_isMuted && !_isVolumeLinked;
			}
		}

		public Speaker Speaker {
			get { return _speaker; }
		}

		public string SpeakerName {
			get { return ((_speaker == null) ? null : _speaker.Name); }
		}

		public SpeakerState CurrentState {
			get {
				return _currentState;
			}
			set {
				_currentState = value;

				bool enableTransmit = true;
				bool showActive = true;
				string newStateString = "";

				if (_currentState == SpeakerState.Active) {
					enableTransmit = true;
					showActive = true;
					newStateString = "Active";
				}
				else if (_currentState == SpeakerState.PendingActive) {
					enableTransmit = false;
					showActive = true;
					newStateString = "Connecting...";
				}
				else {
					showActive = false;
					enableTransmit = true;
					newStateString = "Available";
				}

				// BeginInvoke queues the UI update, so the control's appearance and the
				// SpeakerStateChanged event lag behind _currentState, which is already set when
				// the setter returns.
				speakerStatus.Dispatcher.BeginInvoke(new Action(() => {
					transmitButton.IsChecked = showActive;
					transmitButton.IsEnabled = enableTransmit;
					speakerStatus.Content = newStateString;
					RoutedEventArgs args = new RoutedEventArgs(SpeakerControl.SpeakerStateChangedEvent);
					this.RaiseEvent(args);
				}));
			}
		}

    public SpeakerControl()
    {
			// Required to initialize variables
      InitializeComponent();
    }

		public SpeakerControl(Speaker theSpeaker) : this()
    {
			_speaker = theSpeaker;
			// Set before the handlers are attached, so the first state change from the speaker
			// cannot race this initial state.
			CurrentState = SpeakerState.Inactive;
			// Runs while _ignoreVolumeChange is false, so the speaker's own volume is written back
			// to it once through volumeSlider_ValueChanged.
			volumeSlider.Value = _speaker.Volume;
			speakerName.Text = _speaker.Name;
			speakerImage.Source = _speaker.Icon;
			speakerStatus.Content = "Available";
			if (_speaker.AuthorizationType != SpeakerAuthorizationType.Password) {
				lockImage.Visibility = Visibility.Hidden;
			}
			_speaker.SpeakerStateDidChange += SpeakerStateDidChange;
			_speaker.SpeakerRequestsPassword += SpeakerRequestsPassword;
			_speaker.SpeakerDidReceiveError += SpeakerDidReceiveError;
			_speaker.SpeakerVolumeChanged += new EventHandler<SpeakerVolumeDidChangeEventArgs>(_speaker_SpeakerVolumeChanged);
		}

		private void _speaker_SpeakerVolumeChanged(object sender, SpeakerVolumeDidChangeEventArgs e)
		{
			volumeSlider.Dispatcher.Invoke(new Action(() => {
				// Suppresses volumeSlider_ValueChanged while mirroring the speaker's own volume,
				// so a remote change is not written back to the speaker as if the user had moved
				// the slider.
				_ignoreVolumeChange = true;
				volumeSlider.Value = _speaker.Volume;
				_ignoreVolumeChange = false;
			}));
		}
		
		// Raised by our speaker object when its state changes
		private void SpeakerStateDidChange(object sender, SpeakerStateDidChangeEventArgs e)
    {
			// RemoteActive and Transmitting both show as Active; any other state of the speaker
			// leaves CurrentState unchanged.
			if (e.State == AirTunes.SpeakerState.RemoteActive || e.State == AirTunes.SpeakerState.Transmitting) {
				CurrentState = SpeakerState.Active;
      }
      else if (e.State == AirTunes.SpeakerState.Inactive) {
				CurrentState = SpeakerState.Inactive;
			}
      else if (e.State == AirTunes.SpeakerState.PendingActive) {
				CurrentState = SpeakerState.PendingActive;
			}

			// Warns only on RemoteActive, so a speaker that reports no outputs while merely
			// Transmitting raises no dialog.
			if (e.State == AirTunes.SpeakerState.RemoteActive && _speaker.OutputType == SpeakerOutputType.None)
      {
				this.Dispatcher.Invoke(new Action(() => {
					AlertBox.ShowDialog("No Audio Will Be Heard", string.Format("\"{0}\" has no speakers attached. To hear audio, connect speakers to this device.", _speaker.Name), AlertBoxType.Critical);
				}));
      }
		}

    // Raised by our Speaker object when we get an authentication request.
    private void SpeakerRequestsPassword(object sender, SpeakerRequestsPasswordEventArgs e)
    {
    }

		// Raised by our Speaker object when it encounters a critical error
		private void SpeakerDidReceiveError(object sender, SpeakerDidReceiveErrorEventArgs e)
    {
			// Only socket and firewall failures are logged and get the firewall dialog; other
			// exceptions besides RtspAlreadyInUseException are not reported here.
			if (e.Exception is SocketException || e.Exception is FirewallErrorSpeakerException ) {
				Logger.SharedLogger.Write("Exception while connecting to speaker {0}: {1}", SpeakerName, e);
				this.Dispatcher.Invoke(new Action(() => {
					AlertBox alertbox = new AlertBox() {
						Message = "Could Not Connect to Remote Speaker.",
						Detail = string.Format("Airfoil was unable to connect to the remote speaker \"{0}\". Please check the firewall on the computer where \"{0}\" is running and try again.", SpeakerName),
						AlertType = AlertBoxType.Critical
					};
					alertbox.AddButton("More Information...", AlertBoxResult.ButtonOne, true, false, HorizontalAlignment.Right);
					alertbox.AddButton("OK", AlertBoxResult.ButtonTwo, false, true, HorizontalAlignment.Right);
					// ButtonOne is "More Information..."; any other result just closes the alert.
					alertbox.ResultHandler = (AlertBoxResult result) => {
						if (result == AlertBoxResult.ButtonOne) {
							SupportSystem.OpenSupportPage(SupportPage.FirewallError);
						}
					};
					alertbox.Show();
				}));
			}
			if (e.Exception is AirTunes.Net.RtspAlreadyInUseException) {
				this.Dispatcher.Invoke(new Action(() => {
					string title = "Remote Speaker Already In Use";
					string message = string.Format("\"{0}\" is already in use. To use it with Airfoil, make sure all other sources, such as iTunes and other copies of Airfoil, are disconnected from it.", _speaker.Name);
					AlertBox.ShowDialog(title, message, AlertBoxType.Critical);
				}));
			}
    }

		/// <summary>
		/// Handles clicks from the transmit button.
		/// </summary>
		private void transmitButton_Click(object sender, RoutedEventArgs e)
		{
			ToggleSpeaker();
		}

		/// <summary>
		/// Toggles the speaker and raises a TransmitButtonClicked event.
		/// </summary>
		public void ToggleSpeaker()
		{
			// This button will be re-enabled when our speaker fires a state change event
			transmitButton.IsEnabled = false;

			RoutedEventArgs args = new RoutedEventArgs(SpeakerControl.TransmitButtonClickedEvent);
			this.RaiseEvent(args);
		}

		/// <summary>
		/// Raises the value of the volume slider by its LargeChange value. Respects the muted setting using IsMuted.
		/// </summary>
		public void RaiseVolume()
		{
			// Muted or linked volume is driven elsewhere, so key steps are dropped rather than
			// moving a disabled slider.
			if (_isMuted || _isVolumeLinked) {
				return;
			}
			// Clamped to the slider range; with range 0–1 and LargeChange 0.25, a value of 0.9
			// becomes 1.
			volumeSlider.Value = Math.Min(volumeSlider.Maximum, volumeSlider.Value + volumeSlider.LargeChange);
	  }

		/// <summary>
		/// Lowers the value of the volume slider by its LargeChange value. Respects the muted setting using IsMuted.
		/// </summary>
		public void LowerVolume()
		{
			if (_isMuted || _isVolumeLinked) {
				return;
			}
			volumeSlider.Value = Math.Max(volumeSlider.Minimum, volumeSlider.Value - volumeSlider.LargeChange);
	  }

		/// <summary>
		/// Sets our volume level whenever the slider is changed.
		/// </summary>
		private void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
			if (!_ignoreVolumeChange) {
				_speaker.Volume = (float)volumeSlider.Value;
			}
		}

		/// <summary>
		/// This method checks the Speaker object and updates the visible volume level.
		/// This is service to ensure that remote speakers takes precedence over the GUI, and
		/// that any changes in volume will be visible.
		/// </summary>
		public void UpdateVolumeLevel()
    {
			volumeSlider.Dispatcher.Invoke(new Action(() => {
				if (_isMuted) {
					// While muted the slider stays at 0; the new speaker volume is only remembered
					// so unmuting restores it.
					_preMuteVolume = _speaker.Volume;
				}
				else {
        	volumeSlider.Value = _speaker.Volume;
				}
      }));
		}
  }
}
