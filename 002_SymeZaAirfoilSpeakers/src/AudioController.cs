/*
 * Connects the AirTunes server to local playback, level meters, the app's audio providers and its
 * settings. The constructor hooks settings changes, creates the meter node, starts the server with
 * this object as its player factory, fetches the RSA key on a pool task, and then restores the
 * last volume. When a connection is ready, OnConnectionMade makes its provider current and follows
 * the connection's volume and client-ID changes. When a connection stops, its provider stops
 * receiving, and an AirPlay-sender provider is removed. The server gets players from
 * CreateSyncedAudioPlayer; each player feeds the meter node that GetStereoLevel reads.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

using Microsoft.Practices.Prism.PubSubEvents;

using SymeZa.Transduction;
using SymeZa.AirTunes.Server;
using SymeZa.Epidermis;




namespace SymeZa.AirfoilSpeakers
{
	class AudioController : INotifyPropertyChanged, IMeterDataProvider, ISyncedAudioPlayerFactory
	{
		private	IEventAggregator	 _eventAggregator;
		private LocalAudioPlayer	 _audioPlayer;
		private Settings			 _appSettings;
		private AudioProviderManager _audioProviderManager;
		private MetersNode			 _metersNode;
		private ATKeyFetcher		 _keyFetcher;
		private Server				 _airtunesServer;
		private AudioProvider		 _currentProvider;

		/// <summary>
		/// Pushed to the live player if there is one, saved as LastVolume, and announced as
		/// "Volume" through CallerMemberName.
		/// </summary>
		private float _currentVolume;

		internal float Volume
		{
			get { return _currentVolume; }
			set {
				_currentVolume = value;

				if (_audioPlayer != null) {
					_audioPlayer.PlaybackVolume = _currentVolume;
				}

				_appSettings.LastVolume = _currentVolume;
				NotifyPropertyChanged();
			}
		}

		internal AudioProvider CurrentProvider
		{
			get { return _currentProvider; }
		}

		internal AudioController(IEventAggregator eventAggregator, Settings appSettings, AudioProviderManager audioProviderManager)
		{
			_eventAggregator	= eventAggregator;
			_appSettings		= appSettings;

			_appSettings.PropertyChanged += OnSettingsChanged;

			_audioProviderManager = audioProviderManager;

			// The meter node must exist before the server can ask CreateSyncedAudioPlayer for a
			// player. The server must exist before the key task's OnKeyChanged writes its RSAKey.
			ConfigureAudioChain();
			ConfigureAirtunesServer();
			ConfigureFetcher();

			Volume				= _appSettings.LastVolume;
		}

		void ConfigureAudioChain()
		{
			_metersNode = new MetersNode();
		}

		void ConfigureAirtunesServer()
		{
			// A missing or empty host name becomes the machine name and is saved back into
			// settings.
			if (String.IsNullOrEmpty(_appSettings.HostName))
			{
				_appSettings.HostName = Environment.MachineName;
			}

			// These are static server properties; OnSettingsChanged keeps them matched to settings
			// afterwards.
			SymeZa.AirTunes.Server.Properties.HostName        = _appSettings.HostName;
			SymeZa.AirTunes.Server.Properties.PasswordEnabled = _appSettings.PasswordEnabled;
			SymeZa.AirTunes.Server.Properties.Password        = _appSettings.Password;

			_airtunesServer = new Server(this, 64);
			_airtunesServer.ConnectionReady += OnConnectionMade;
			_airtunesServer.ConnectionHealthChanged += OnConnectionHealthChanged;
			_airtunesServer.ConnectionDidStop += OnConnectionStopped;
			_airtunesServer.Run(new ContextInvoker());
		}

		void OnConnectionStopped(object sender, ConnectionEventArgs e)
		{
			// The provider of the connection that stopped, which a second sender may have made no longer current.
			AudioProvider provider = _audioProviderManager.AudioProviders.FirstOrDefault(p => p.AirTunesConnection == e.Connection);
			if (provider != null)
				provider.IsReceivingAudio = false;

			if (provider != null && provider.IsAirPlaySender)
			{ 
				_audioProviderManager.RemoveAirPlaySender(provider); 
			}
		}

		private void OnConnectionHealthChanged(object sender, ConnectionEventArgs e)
		{
			// Only a Dead health stops the connection; other changes are ignored.
			if (e.Connection != null && e.Connection.Health == ConnectionHealth.Dead)
			{ 
				e.Connection.Stop(); 
			}
		}

		void ConfigureFetcher()
		{
			_keyFetcher = new ATKeyFetcher(_appSettings);
			_keyFetcher.KeyChanged += OnKeyChanged;
			// UpdateKey runs on a pool thread, so KeyChanged can arrive off the UI thread.
			System.Threading.Tasks.Task.Factory.StartNew( () => { _keyFetcher.UpdateKey();});
		}

		void OnKeyChanged(object sender, KeyChangedEventArgs e)
		{
			// A non-empty key message goes out as ShowAlertMessageEvent, which WindowManager shows
			// on the UI thread.
			if (e.Key.ATKeyMessage != null && e.Key.ATKeyMessage.Length > 0)
			{
				_eventAggregator.GetEvent<ShowAlertMessageEvent>().Publish(e.Key.ATKeyMessage);
			}
			if (e.Key.IsValid()) {
				_airtunesServer.RSAKey = e.Key.ToDictionary();
			}
			else
			{
				// An invalid key clears the server's RSA key rather than keeping the old one.
				_airtunesServer.RSAKey = null;
			}
		}

		private void OnSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				// Case labels must match the Settings property names exactly.
				case "HostName":
					SymeZa.AirTunes.Server.Properties.HostName = _appSettings.HostName;
					break;

				case "PasswordEnabled":
					SymeZa.AirTunes.Server.Properties.PasswordEnabled = _appSettings.PasswordEnabled;
					break;

				case "Password":
					SymeZa.AirTunes.Server.Properties.Password = _appSettings.Password;
					break;

				case "OutputDevice":
					// The newest connection, the one that has the player, gets a new one. This calls
					// back into CreateSyncedAudioPlayer, which opens the newly chosen device.
					if (_airtunesServer != null && _airtunesServer.Connections.Count > 0)
					{
						_airtunesServer.Connections[_airtunesServer.Connections.Count - 1].ResetAudioPlayer(this);
					}
					break;
			}
		}

		private void OnConnectionMade(object sender, ConnectionEventArgs e)
		{
			AudioProvider audioProvider = _audioProviderManager.AudioProviderForConnection(e.Connection);

			// With no provider the connection is only logged, and the previous provider stays
			// current.
			if (audioProvider == null)
			{
				Logger.Write("Invalid audio provider. {0}", e);
				return;
			}

			_currentProvider = audioProvider;
			_currentProvider.IsReceivingAudio = true;
			_audioProviderManager.CurrentProvider = _currentProvider;
			// OnConnectionClientIDChanged detaches these before calling back here, so a connection
			// never gets duplicate handlers.
			e.Connection.PlaybackVolumeChanged += OnConnectionVolumeChanged;
			e.Connection.ClientIDChanged += OnConnectionClientIDChanged;
		}

		/// <summary>
		/// A volume the sender sets reaches the window's slider and LastVolume.
		/// </summary>
		void OnConnectionVolumeChanged(object sender, EventArgs e)
		{
			Volume = ((Connection)sender).PlaybackVolume;
		}

		/// <summary>
		/// An SSR client ID that arrives after the connection is ready matches it again; the
		/// connection-only provider made for it meanwhile gives way.
		/// </summary>
		void OnConnectionClientIDChanged(object sender, ConnectionEventArgs e)
		{
			if (_currentProvider != null && _currentProvider.IsAirPlaySender && _currentProvider.AirTunesConnection == e.Connection)
			{
				_audioProviderManager.RemoveAirPlaySender(_currentProvider);
			}
			e.Connection.PlaybackVolumeChanged -= OnConnectionVolumeChanged;
			e.Connection.ClientIDChanged -= OnConnectionClientIDChanged;
			// Matching again lets the provider for the new client ID become current.
			OnConnectionMade(sender, e);
		}

		/// <summary>
		/// Keeps only one player alive: the previous one is reset and stopped before the new one is
		/// created with the current device and volume.
		/// </summary>
		public ISyncedAudioPlayer CreateSyncedAudioPlayer(ICloseSignaler closeSignaler)
		{
			if (_audioPlayer != null)
			{
				// The old player is reset and stopped before being dropped, so two players never
				// play together.
				_audioPlayer.Reset();
				_audioPlayer.Stop();
				_audioPlayer = null;
			}

			_audioPlayer = new LocalAudioPlayer(closeSignaler, _appSettings.OutputDevice, _metersNode);
			_audioPlayer.PlaybackVolume = Volume;
			return _audioPlayer;
		}

		public Single GetStereoLevel()
		{
			if (_metersNode != null) {
				return _metersNode.GetStereoLevel();
			}
			else
				return 0;
		}

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion
	}
}
