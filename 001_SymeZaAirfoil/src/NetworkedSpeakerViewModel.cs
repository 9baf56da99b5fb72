/*
 * Wraps one speaker for the network window with a sync offset, a show/ignore flag and a statistics
 * snapshot. Setting the offset pushes it to the speaker at once. Both values are seeded from
 * settings in the constructor, and NetworkWindowViewModel listens for their change notifications
 * and persists them. A timer raises a Statistics change every second, so the view re-reads the
 * dictionary, which is rebuilt from the collector on each get.
 */
using System.Collections.Generic;
using SymeZa.AirTunes;
using System.Threading;
using System;
using SymeZa.Epidermis;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SymeZa.AirTunes.Statistics;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SymeZa.Airfoil
{
	/// <summary>
	/// This view model is a thin proxy around a Speaker object which lives in the AirTunes framework.
	/// This object provides a simple wrapper suitable for sharing with the User Interface.
	/// </summary>
	class NetworkedSpeakerViewModel : INotifyPropertyChanged
	{
		StatisticsCollector _statsCollector;
		bool _shouldShowSpeaker;
		float _speakerBuffer;
		/// <summary>
		/// Its callback runs on a thread-pool thread, first immediately and then every 1000 ms, so
		/// the Statistics notification is raised off the UI thread.
		/// </summary>
		Timer _statsTimer;

		public Speaker TheSpeaker { get; private set; }

		/// <summary>
		/// Convenience setter so we can bind to the SpeakerIgnored value
		/// </summary>
		public bool ShouldShowSpeaker
		{
			get { return _shouldShowSpeaker; }
			set {
				_shouldShowSpeaker = value;
				NotifyPropertyChanged("ShouldShowSpeaker");
			}
		}

		public float SpeakerBuffer
		{
			get { return _speakerBuffer; }
			set {
				_speakerBuffer = value;
				// Applied to the speaker on every set, including the constructor's seed and the
				// reset command's 0.
				TheSpeaker.SyncAdjustment = _speakerBuffer;
				NotifyPropertyChanged("SpeakerBuffer");
			}
		}

		public Dictionary<string, string> Statistics
		{
			get {
				var theViewableStats = new Dictionary<string, string>();

				foreach (var stat in _statsCollector.Stats) {
					// The indexer overwrites, so stats that share a name collapse to the last one.
					theViewableStats[stat.Name] = stat.ViewableDescription;
				}

				return theViewableStats;
			}
		}

		public DelegateCommand ResetSliderCommand { get; private set; }

		/// <summary>
		/// These assignments raise PropertyChanged before any handler is attached, so seeding from
		/// settings does not trigger a write-back.
		/// </summary>
		internal NetworkedSpeakerViewModel(Speaker speaker, Settings appSettings)
		{
			TheSpeaker = speaker;

			if (appSettings.Speaker_SyncSettings.ContainsKey(TheSpeaker.Identifier))
				this.SpeakerBuffer = appSettings.Speaker_SyncSettings[TheSpeaker.Identifier];
			else
				this.SpeakerBuffer = 0;

			ResetSliderCommand = new DelegateCommand(x => { SpeakerBuffer = 0; });

			ShouldShowSpeaker = !(appSettings.Ignored_Speakers.Contains(TheSpeaker.Identifier));
			_statsCollector = StatisticsManager.SharedManager().Collector(TheSpeaker);
			_statsTimer = new Timer((b) => { NotifyPropertyChanged("Statistics"); }, null, 0, 1000);
		}

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged([CallerMemberName] String propertyName = null)
		{
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion
	}
}
