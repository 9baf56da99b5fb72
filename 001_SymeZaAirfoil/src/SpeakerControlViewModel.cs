using System;
using SymeZa.AirTunes;
using SymeZa.Epidermis;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.Hijacker;
using NAudio.CoreAudioApi;
using SymeZa.Neurotransmitter;

namespace SymeZa.Airfoil
{
	/// <summary>
	/// Class that handles a single speaker control.
	/// </summary>
	internal class SpeakerControlViewModel : INotifyPropertyChanged, IDisposable
	{
		// Objects
		public Speaker TheSpeaker { get; private set; }

		// Speaker Properties

		public ConnectionState SpeakerState { get { return this.TheSpeaker.State; } }

		// Is this speaker control currently muted?
		private bool _isMuted;
		/// <summary>
		/// Muting stores the current speaker volume and writes 0 straight to the speaker. This
		/// bypasses the Volume setter, so the 0 is not saved to settings. Unmuting goes through
		/// Volume, which clamps, clears _isMuted and saves.
		/// </summary>
		public bool IsMuted
		{
			get { return _isMuted; }
			set
			{
				bool wasMuted = _isMuted;
				_isMuted = value;
				if (_isMuted)
				{
					if (!wasMuted)
						_preMuteVolume = this.TheSpeaker.Volume;
					this.TheSpeaker.Volume = 0.0f;
				}
				else
				{
					this.Volume = _preMuteVolume;
				}

				NotifyPropertyChanged(nameof(IsMuted));
				NotifyPropertyChanged(nameof(Volume));
			}
		}

		// variables to store state for mute button
		private NAudio.CoreAudioApi.MMDevice _sysAudioDevice;
		private float _preMuteVolume;

		// Does this speaker control respond to commands from the source selection control?
		private bool _isEnabled;
		/// <summary>
		/// Disabling disconnects a connected speaker. Enabling never reconnects it.
		/// </summary>
		public bool IsEnabled
		{
			get
			{
				return _isEnabled;
			}
			set
			{
				_isEnabled = value;
				if ((_isEnabled == false) && (this.TheSpeaker.State == ConnectionState.Connected))
				{
					this.TheSpeaker.Disconnect();
				}
				NotifyPropertyChanged(nameof(IsEnabled));
			}
		}

		/// <summary>
		/// Reads 0 while muted, whatever the speaker holds. The setter clamps to 0..1 (1.3 becomes
		/// 1.0, -0.2 becomes 0.0), unmutes, and saves settings on every set.
		/// </summary>
		public float Volume
		{
			get { return _isMuted ? 0.0f : this.TheSpeaker.Volume; }
			set
			{
				this.TheSpeaker.Volume = Math.Max(Math.Min( value, 1.0f), 0.0f);
				_isMuted = false;
				NotifyPropertyChanged(nameof(Volume));
				NotifyPropertyChanged(nameof(IsMuted));

				AppSettings.SpeakerVolumes[this.TheSpeaker.Identifier] = this.TheSpeaker.Volume;
				AppSettings.Save();
			}
		}

		public string Name { get { return this.TheSpeaker.Name; } }

		public ImageSource Icon { get { return (ImageSource)this.TheSpeaker.Icon; } }

		public Brush Color { get; private set; }

		public bool HasPassword { get { return this.TheSpeaker.AuthorizationType == SpeakerAuthorizationType.Pin; } }

		public Settings AppSettings { get; private set; }

		// Commands
		public DelegateCommand TransmitCommand { get; private set; }

		public DelegateCommand ToggleMuteCommand { get; private set; }

		public DelegateCommand LocalSpeakerHelpCommand { get; private set; }

		// Helpers
		private IEventAggregator _eventAggregator;
		private Func<string, string> _promptForPasswordCallback;
		private Action<string> _displayErrorMessageCallback;
		private SubscriptionToken _muteToken;

		#region LifeCycle Related

		internal SpeakerControlViewModel(Speaker speaker, Settings appSettings, IEventAggregator eventAggregator, Func<string, string> promptForPasswordCallback, Action<string> displayErrorCallback)
		{
			_promptForPasswordCallback = promptForPasswordCallback;
			_displayErrorMessageCallback = displayErrorCallback;
			// Runs before TheSpeaker is assigned. Because the value is true, the && in the setter
			// stops before reading TheSpeaker.State; setting false here would dereference null.
			this.IsEnabled = true;
			this.TheSpeaker = speaker;
			this.AppSettings = appSettings;
			this.AppSettings.PropertyChanged += OnSettingsChanged;
			if (this.TheSpeaker.SpeakerType == AudioDestinationType.Local)
			{
				this.Color = BrushExtensions.SolidColorFromHex("#60BBD9");
			}
			else
			{
				this.Color = BrushExtensions.SolidColorFromHex("#CCF2FB");
			}

			// Hookup to the mute change event fired from the parent view model.
			_sysAudioDevice = SystemVolume.GetAudioEndpoint();
			_sysAudioDevice.AudioEndpointVolume.OnVolumeNotification += OnSystemVolumeChanged;
			_eventAggregator = eventAggregator;
			// The token is kept so Dispose can remove this lambda.
			_muteToken = _eventAggregator.GetEvent<MuteChangedEvent>().Subscribe((x) => { this.IsMuted = x; });

			// Only hookup the AudioSource change update if this is the local speaker group.
			// No remote speaker groups are aware of the local audio source.
			if (this.TheSpeaker.SpeakerType == AudioDestinationType.Local)
			{
				_eventAggregator.GetEvent<AudioSourceChangedEvent>().Subscribe(this.OnSourceUpdated, ThreadOption.UIThread);
				// Applies the last saved source now, so IsEnabled starts out matching it without
				// waiting for an event.
				this.OnSourceUpdated(this.AppSettings.Last_Audio_Source);
			}

			// If this speaker is a group, let it know when the name changes.
			if (this.TheSpeaker is SpeakerGroup)
			{
				((SpeakerGroup)this.TheSpeaker).PropertyChanged += OnGroupPropertyChanged;
			}

			// Handle all this speaker object's events.
			this.TheSpeaker.SpeakerRequestsPassword += OnSpeakerRequestsPassword;
			this.TheSpeaker.SpeakerVolumeChanged += OnSpeakerVolumeChanged;
			this.TheSpeaker.SpeakerStateDidChange += OnSpeakerStateChanged;
			this.TheSpeaker.SpeakerDidReceiveError += OnSpeakerReceivedError;

			// Restore the volume level
			if (this.AppSettings.SpeakerVolumes.ContainsKey(this.TheSpeaker.Identifier))
			{
				// Goes through the Volume setter, so the restored value is clamped and saved
				// again.
				this.Volume = this.AppSettings.SpeakerVolumes[this.TheSpeaker.Identifier];
			}

			// Command bindings
			this.TransmitCommand = new DelegateCommand(ExecuteTransmitCommand, CanExecuteTransmitCommand);
			this.ToggleMuteCommand = new DelegateCommand(ExecuteToggleMuteCommand, CanExecuteToggleMuteCommand);
			this.LocalSpeakerHelpCommand = new DelegateCommand(ExecuteLocalSpeakerHelpCommand);

			// Auto-transmit to this speaker if it's specified
			if (this.AppSettings.AutoTransmit_Speakers.ContainsKey(this.TheSpeaker.Identifier))
			{
				this.TheSpeaker.Connect(false);
			}
		}

		#endregion

		#region Switch Handlers

		/// <summary>
		/// Only locally raised errors are shown to the user. Remote ones are dropped.
		/// </summary>
		private void OnSpeakerReceivedError(object sender, SpeakerDidReceiveErrorEventArgs e)
		{
			if (e.IsRemote)
				return;

			_displayErrorMessageCallback.Invoke(e.Exception.Message);
		}

		// When the remote speaker requests a password, give it to him if we have it.
		private void OnSpeakerRequestsPassword(object sender, SpeakerRequestsPasswordEventArgs e)
		{
			// Look to see if we have a cached password for this speaker.
			string password = null;
			if (AppSettings.Speaker_Passwords.ContainsKey(this.TheSpeaker.Identifier))
				password = AppSettings.Speaker_Passwords[this.TheSpeaker.Identifier];

			// If we don't have one, or we do, but it failed last time, prompt for a new password.
			if (password == null || password == e.Password || e.ForcePrompt)
			{
				// A cached password equal to e.Password is the one just tried, so it is treated as
				// failed and the user is asked again.
				password = _promptForPasswordCallback.Invoke(this.TheSpeaker.Name);
			}

			// If we're able to get one, tell the remote speaker
			e.Password = password;

			// Cache this password for the future.
			AppSettings.Speaker_Passwords[this.TheSpeaker.Identifier] = password;
			// Whatever the prompt returned is cached and saved, replacing the previous entry.
			AppSettings.Save();
		}

		private void OnSourceUpdated(AudioSource theSource)
		{
			if ((theSource != null) && (theSource is SystemAudioDevice))
				this.IsEnabled = false;
			else
				this.IsEnabled = true;
		}

		// Called when we need to update our local speaker object settings in response to a change in AppSettings.
		private void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Audio_LinkVolume")
			{
				// The handler ignores its argument, so passing null just re-applies the current
				// system volume when linking is switched on.
				this.OnSystemVolumeChanged(null);
			}
		}

		// If the local speaker object is linking volume to system volume, react to changes in that.
		private void OnSystemVolumeChanged(NAudio.CoreAudioApi.AudioVolumeNotificationData data)
		{
			// Writes the speaker directly, so these values skip the Volume setter's clamping and
			// settings save.
			if (AppSettings.Audio_LinkVolume && !_isMuted)
			{
				if (SystemVolume.GetMuted())
				{
					this.TheSpeaker.Volume = 0.0f;
				}
				else
				{
					this.TheSpeaker.Volume = SystemVolume.GetVolume();
				}
			}
		}

		// Group objects listen to their own name property changing to reflect in the interface.
		private void OnGroupPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Name")
			{
				NotifyPropertyChanged(nameof(Name));
			}
		}

		// When a speaker object talks about its state changing.
		private void OnSpeakerStateChanged(object sender, ConnectionStateDidChangeEventArgs e)
		{
			NotifyPropertyChanged(nameof(SpeakerState));
			// Re-queries CanExecute so the transmit button is disabled while Connecting or
			// Disconnecting.
			this.TransmitCommand.NotifyCanExecuteChanged();
		}

		// When a speaker object talks about its volume changing.
		private void OnSpeakerVolumeChanged(object sender, SpeakerVolumeDidChangeEventArgs e)
		{
			// Save the new speaker volume in AppSettings
			AppSettings.SpeakerVolumes[this.TheSpeaker.Identifier] = this.TheSpeaker.Volume;

			NotifyPropertyChanged(nameof(IsMuted));
			NotifyPropertyChanged(nameof(Volume));
		}

		#endregion

		#region Commands

		private void ExecuteToggleMuteCommand(object context)
		{
			this.IsMuted = !this.IsMuted;
		}

		private bool CanExecuteToggleMuteCommand(object context)
		{
			return true;
		}

		private void ExecuteLocalSpeakerHelpCommand(object context)
		{
			LocalSystem.OpenURL("https://support.example/knowledgebase/?showArticle=NoComputerWithSysAudio");
		}

		private void ExecuteTransmitCommand(object context)
		{
			// Connecting and Disconnecting fall through and do nothing.
			if (this.TheSpeaker.State == ConnectionState.Connected)
			{
				this.TheSpeaker.Disconnect();
			}
			else if (this.TheSpeaker.State == ConnectionState.Disconnected)
			{
				this.TheSpeaker.Connect(false);
			}
		}

		private bool CanExecuteTransmitCommand(object context)
		{
			if (this.TheSpeaker.State == ConnectionState.Connecting || this.TheSpeaker.State == ConnectionState.Disconnecting)
				return false;

			return true;
		}

		#endregion

		#region INotifyPropertyChanged Implementation

		public event PropertyChangedEventHandler PropertyChanged;
		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion

		#region IDisposable

		public void Dispose()
		{
			// The speaker objects stay in the section's list across rebuilds. Removing these
			// handlers stops them holding a reference to this control.
			if (this.TheSpeaker is SpeakerGroup)
				((SpeakerGroup)this.TheSpeaker).PropertyChanged -= OnGroupPropertyChanged;

			// Unhock events, because it seems GC is having trouble cleaning up memory.
			this.TheSpeaker.SpeakerRequestsPassword -= OnSpeakerRequestsPassword;
			this.TheSpeaker.SpeakerVolumeChanged -= OnSpeakerVolumeChanged;
			this.TheSpeaker.SpeakerStateDidChange -= OnSpeakerStateChanged;
			this.TheSpeaker.SpeakerDidReceiveError -= OnSpeakerReceivedError;

			// Unhook mute delegate
			_eventAggregator.GetEvent<MuteChangedEvent>().Unsubscribe(_muteToken);

			AppSettings.PropertyChanged -= OnSettingsChanged;

			_sysAudioDevice.Dispose();
		}

		#endregion
	}
}
