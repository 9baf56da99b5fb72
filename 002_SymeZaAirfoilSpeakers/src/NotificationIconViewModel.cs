/*
 * Backs the tray icon's menu, where each menu command publishes an event with no payload on the
 * shared aggregator, so the icon can open windows, check for updates or quit without holding
 * references to those parts. The current audio provider is tracked from provider-change events.
 * Setting ShowStats to true turns that provider's packet counters into the Stats and RecentStats
 * lines, and the copy command puts those lines on the clipboard. The first minimize of the main
 * window also shows a balloon through the supplied callback.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.Epidermis;

namespace SymeZa.AirfoilSpeakers {
	class NotificationIconViewModel : INotifyPropertyChanged {
		readonly IEventAggregator _eventAggregator;
		/// <summary>
		/// Set after the first minimize, so later minimizes show no balloon for the rest of this
		/// instance's life.
		/// </summary>
		bool _hasShownMinimizeBubble;
		/// <summary>
		/// Written only by the provider-change subscription. It stays null until the first event
		/// arrives, and until then UpdateStats reports no connection.
		/// </summary>
		AudioProvider _currentProvider;
		bool _showStats;
		string _stats;
		string _recentStats;

		/// <summary>
		/// May be null, in which case MainWindowMinimized skips the balloon.
		/// </summary>
		readonly Action<string, string, BalloonIcon> _balloonCallback;

		//********************************************************************
		// Init
		//********************************************************************
		public NotificationIconViewModel(Settings appSettings, IEventAggregator eventAggregator, Action<string, string, BalloonIcon> balloonCallback) {
			AppSettings = appSettings;
			_eventAggregator = eventAggregator;
			_balloonCallback = balloonCallback;

			// ThreadOption.UIThread makes both handlers run on the UI thread, so the flag, the
			// provider field and the balloon call are touched only there.
			_eventAggregator.GetEvent<MainWindowMinimizedEvent>().Subscribe(MainWindowMinimized, ThreadOption.UIThread);
            _eventAggregator.GetEvent<AudioProviderChangedEvent>().Subscribe((AudioProvider p) => { _currentProvider = p; }, ThreadOption.UIThread);

			ShowMainWindowCommand = new DelegateCommand(x => _eventAggregator.GetEvent<ShowMainWindowEvent>().Publish(null));
			ShowPreferencesWindowCommand = new DelegateCommand(x => _eventAggregator.GetEvent<ShowPreferencesEvent>().Publish(null));
			ContactSupportCommand = new DelegateCommand(x => _eventAggregator.GetEvent<ShowSupportFormEvent>().Publish(null));
			ShowManualCommand = new DelegateCommand(x => _eventAggregator.GetEvent<ShowHelpEvent>().Publish(null));
			QuitApplicationCommand = new DelegateCommand(x => _eventAggregator.GetEvent<QuitApplicationEvent>().Publish(null));
			CheckForUpdatesCommand = new DelegateCommand(x => _eventAggregator.GetEvent<CheckForUpdatesEvent>().Publish(null));
			ShowAboutCommand = new DelegateCommand(x => _eventAggregator.GetEvent<ShowAboutWindowEvent>().Publish(null));
			CopyStatsCommand = new DelegateCommand(CopyStatsCommandExecuted);
		}

		void MainWindowMinimized(object context) {
			if (_hasShownMinimizeBubble) {
				return;
			}

			if (_balloonCallback != null) {
				_balloonCallback("Airfoil Satellite is still running.", "Double-click this icon to show Airfoil Satellite.", BalloonIcon.Info);
			}

			// Set even when there is no callback, so a missing callback does not cause a retry on
			// every minimize.
			_hasShownMinimizeBubble = true;
		}
		
		/// <summary>
		/// Takes a snapshot, not a live feed; it runs only when ShowStats is set true.
		/// </summary>
		void UpdateStats() {
			if (_currentProvider == null || _currentProvider.AirTunesConnection == null) {
				Stats = @"     No connection present";
				// Cleared so that a recent line from an earlier connection does not stay next to
				// the no-connection message.
				RecentStats = @"";
				return;
			}

			int lostTotal = _currentProvider.AirTunesConnection.AudioPacketsLost;
			int receivedTotal = _currentProvider.AirTunesConnection.AudioPacketsReceived;
			int total = lostTotal + receivedTotal;
			double lossRateTotal = 0;

			// Guards against a zero denominator. With no packets yet, the rate stays 0 instead of
			// becoming NaN.
			if (total > 0) {
				// The 1.0 factor forces floating-point division. Example: 5 lost and 995 received
				// give a total of 1000 and a rate of 0.005, which P1 formats as about 0.5 %.
				lossRateTotal = (1.0 * lostTotal) / total;
			}

			int lost = _currentProvider.AirTunesConnection.RecentPacketsLost;
			int received = _currentProvider.AirTunesConnection.RecentPacketsReceived;
			int recent = lost + received;
			double lossRate = 0;

			if (recent > 0) {
				lossRate = (1.0 * lost) / recent;
			}

			Stats = $@"     Connection Lifetime: {total} total audio packets, {lostTotal} lost, loss rate {lossRateTotal:P1}";
			RecentStats = $@"     Last Five Minutes: {recent} total audio packets, {lost} lost, loss rate {lossRate:P1}";
		}

		void CopyStatsCommandExecuted(object context) {
			string statsLine1 = Stats;

			string statsLine2 = RecentStats;

			// Trim drops the indentation used for on-screen display. The two lines are then joined
			// with CRLF.
			Clipboard.SetText($"{statsLine1.Trim()}\r\n{statsLine2.Trim()}");
		}

		//********************************************************************
		// Public properties
		//********************************************************************
		public Settings AppSettings {get; private set;}

		public bool ShowStats {
			get { return _showStats; }
			// Recomputes the stats before raising the notification, so a binding triggered by
			// ShowStats already sees the fresh text.
			set {
				_showStats = value;

				if (_showStats) {
					UpdateStats();
				}

				NotifyPropertyChanged(nameof(ShowStats));
			}
		}

		public string Stats {
			get { return _stats; }
			set {
				_stats = value;
				NotifyPropertyChanged(nameof(Stats));
			}
		}

		public string RecentStats {
			get { return _recentStats; }
			set {
				_recentStats = value;
				NotifyPropertyChanged(nameof(RecentStats));
			}
		}


		//********************************************************************
		// Commands
		//********************************************************************
		public DelegateCommand ShowMainWindowCommand {get; private set;}

		public DelegateCommand ShowPreferencesWindowCommand {get; private set;}

		public DelegateCommand ContactSupportCommand {get; private set;}

		public DelegateCommand ShowManualCommand {get; private set;}

		public DelegateCommand ShowAboutCommand {get; private set;}

		public DelegateCommand CheckForUpdatesCommand {get; private set;}

		public DelegateCommand QuitApplicationCommand {get; private set;}

		public DelegateCommand CopyStatsCommand {get; private set;}


		//********************************************************************
		// NotifyPropertyChanged/INotifyPropertyChanged
		//********************************************************************
		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
