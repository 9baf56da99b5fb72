/*
 * Keeps the list of audio providers: SSR sources found by the SSRClient, and AirPlay connections
 * passed in through AudioProviderForConnection. Changes to the list go through _uiThread.Invoke
 * while holding _providersLock. Adding a provider while none is current starts a one-shot timer
 * that picks the preferred provider by name from settings, or the first in the list. Setting
 * CurrentProvider publishes AudioProviderChangedEvent. On QuitApplicationEvent, every SSR source
 * is disconnected.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using SymeZa.AirTunes.Server;
using SymeZa.SlipstreamRemote;

using System.Windows;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Threading;
using Microsoft.Practices.Prism.PubSubEvents;
using Mono.Zeroconf.Providers.Bonjour;

namespace SymeZa.AirfoilSpeakers
{
	internal class AudioProviderManager : INotifyPropertyChanged
	{

		public ObservableCollection<AudioProvider> AudioProviders { get; private set; }

		private AudioProvider _currentProvider;
		public AudioProvider CurrentProvider {
			get {
				return _currentProvider;
			}
			// Every assignment, even null or the same provider, closes the metadata pipe (opening
			// one for an SSR provider) and publishes AudioProviderChangedEvent. Only SSR providers are stored as the preferred
			// provider.
			set {
				_currentProvider = value;
				NotifyPropertyChanged("CurrentProvider");
				if (_afMetadataPipe != null) {
					_afMetadataPipe.Close();
				}
				// The pipe serves the new provider's metadata and remote control to a sender that
				// captures this app.
				_afMetadataPipe = _currentProvider != null && _currentProvider.TheSSRSource != null ? new AFMetadataPipe(System.Diagnostics.Process.GetCurrentProcess().Id, _currentProvider.TheSSRSource) : null;
				if (_currentProvider != null && !_currentProvider.IsAirPlaySender) {
					_appSettings.PreferredProvider = _currentProvider.ProviderName;
				}
				_eventAggregator.GetEvent<AudioProviderChangedEvent>().Publish(_currentProvider);
			}
		}
		
		SSRClient _SSRClient;
		Settings _appSettings;
		AFMetadataPipe _afMetadataPipe;
		/// <summary>
		/// The thread that makes the manager (the UI thread in the app) changes the collection.
		/// </summary>
		readonly ContextInvoker _uiThread = new ContextInvoker();
		
		object _providersLock = new object();
		IEventAggregator _eventAggregator;
		
		public AudioProviderManager(Settings appSettings, SSRClient client, IEventAggregator eventAggregator)
		{
			AudioProviders = new ObservableCollection<AudioProvider>();
			_eventAggregator = eventAggregator;
			_eventAggregator.GetEvent<QuitApplicationEvent>().Subscribe(OnApplicationWillQuit);
			
			_appSettings = appSettings;
			_SSRClient = client;
			_SSRClient.SSRSourceAdded += OnProviderAdded;
			_SSRClient.SSRSourceRemoved += OnProviderRemoved;
		}
		
		Timer _autoLinkTimer;
		/// <summary>
		/// This runs on a timer thread. If a preferred name is set but matches no provider,
		/// CurrentProvider is left unchanged.
		/// </summary>
		void AutoLinkTimerElapsed (object context) {
			lock (_providersLock) {
				// A sender that left within the half second leaves nothing to take.
				if (AudioProviders.Count == 0) {
					return;
				}
				// no preference, just take the first one...
				if (_appSettings.PreferredProvider == null || _appSettings.PreferredProvider == "") {
					this.CurrentProvider = AudioProviders[0];
					return;
				}
				
				foreach (AudioProvider audioProvider in AudioProviders) {
					if (audioProvider.ProviderName == _appSettings.PreferredProvider) {
						this.CurrentProvider = audioProvider;
						break;
					}
				}
			}

		}
		
		void OnApplicationWillQuit (object context) {
			lock (_providersLock) {
				foreach (AudioProvider audioProvider in AudioProviders) {
					if (audioProvider.TheSSRSource != null) {
						audioProvider.TheSSRSource.Disconnect();
					}
				}
			}
		}
		/// <summary>
		/// A provider is matched by RemoteNetworkID against the service name, and only the first
		/// match is removed. AirPlay-only providers have a null RemoteNetworkID.
		/// </summary>
		void OnProviderRemoved(SSRClient sender, SSRServiceEventArgs e)
		{
			
			_uiThread.Invoke((Action)delegate {
			lock (_providersLock) {
			                              	for(int count = 0; count < AudioProviders.Count; count++) {
			                              		if (AudioProviders[count].RemoteNetworkID == e.Service.Name) {
			                              			AudioProviders.RemoveAt(count);
			                              			return;
			                              		}
			                              	}
			}
			                              }, null);
		}

		void OnProviderAdded(SSRClient sender, SSRServiceEventArgs e)
		{
			// When no connection can be made, the service is ignored and nothing is added.
			SSRConnection connection = sender.ConnectToService((BrowseService)e.Service);
			if (connection == null) {
				return;
			}
			
			SSRSource source = new SSRSource(connection, _appSettings, _eventAggregator);
			
			
			// wait for the metadata to appear
			AudioProvider ap = new AudioProvider(_eventAggregator, source, _uiThread);
			// This polls every 250 ms for up to 5 seconds, blocking the calling thread, and adds
			// the provider even if metadata never arrived.
			DateTime startTime = DateTime.Now;
			while (!ap.HasInitialMetadata && startTime.AddSeconds(5) > DateTime.Now) {
				Thread.Sleep(250);
			}
				
			DoAddProvider(ap);
		}
		
		void DoAddProvider(AudioProvider provider) {
			_uiThread.Invoke((Action)delegate {
			                              
			                              lock (_providersLock) {
			                              	AudioProviders.Add(provider);
			                              	if (_currentProvider == null) {
			                              		// The due time is 50 * 10 = 500 ms and the period is
			                              		// -1, so the timer fires once. Each add while no
			                              		// provider is current replaces the field with a new
			                              		// timer.
			                              		_autoLinkTimer = new Timer(AutoLinkTimerElapsed, null, 50 * 10 , -1);
			                              		
			                              	}
			                              }
			                              }, null);
		}
		
		/// <summary>
		/// Matches by ProviderName and removes only the first provider with that name.
		/// </summary>
		public void RemoveAirPlaySender (AudioProvider ap) {
			_uiThread.Invoke((Action)delegate {
			                              lock (_providersLock) {
			                              	for (int count = 0; count < this.AudioProviders.Count; count++) {
			                              		if (AudioProviders[count].ProviderName == ap.ProviderName) {
			                              			AudioProviders.RemoveAt(count);
			                              			return;
			                              		}
			                              	}
			                              
			                              }
			                              }, null);
		}
		
		
		/// <summary>
		/// Reuses the SSR provider whose client ID matches the connection and attaches the
		/// connection to it. Otherwise it creates and adds a new AirPlay provider.
		/// </summary>
		public AudioProvider AudioProviderForConnection(AirTunes.Server.Connection theConnection) {
			
			if (theConnection == null) {
				Logger.Write("Invalid provider connection");
				return null;
			}
			
			lock (_providersLock) {
				foreach(AudioProvider ap in AudioProviders) {
					if (ap.TheSSRSource != null) {
						// A connection without a client ID matches no SSR provider.
						if (theConnection.SSRClientID != Guid.Empty && ap.TheSSRSource.SSRClientID.Equals(theConnection.SSRClientID)) {
							ap.AirTunesConnection = theConnection;
							// The sender's DACP ID authenticates its remote control.
							ap.TheSSRSource.DACPID = theConnection.DACPID;

							return ap;
						}
					}

				}
			}
			AudioProvider newProvider = new AudioProvider(_eventAggregator, theConnection, _uiThread);
			DoAddProvider(newProvider);
			return newProvider;
		}
		
		#region INotifyPropertyChanged Members
		
		/// <summary>
		/// Standard PropertyChanged event
		/// </summary>
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// notifies the world that this property has changed
		/// </summary>
		/// <param name="propertyName">name of property which changed</param>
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
