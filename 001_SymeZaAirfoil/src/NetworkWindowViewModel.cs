/*
 * Feeds the network window two bound lists of speaker view models and writes the user's
 * per-speaker edits back to settings. Both lists are rebuilt from the cabinet on the UI thread at
 * construction and on each add or remove. The PropertyChanged event of every new item is routed to
 * OnNetworkSpeakerChanged, which saves sync offsets and the ignored-speaker list and publishes
 * ignore changes. A copy command gathers each listed speaker's statistics into clipboard text.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.AirTunes;
using SymeZa.Epidermis;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace SymeZa.Airfoil
{
	class NetworkWindowViewModel : INotifyPropertyChanged
	{
		SpeakerCabinet _speakerCabinet;
		Settings _appSettings;
		IEventAggregator _eventAggregator;

		public ObservableCollection<NetworkedSpeakerViewModel> RemoteSpeakers { get; private set; }
		public ObservableCollection<NetworkedSpeakerViewModel> SyncableRemoteSpeakers { get; private set; }
		public DelegateCommand CopyStatsCommand { get; private set; }

		/// <summary>
		/// Taken both by the list rebuild and by the settings write-back, so a speaker edit is not
		/// processed while the lists are being replaced.
		/// </summary>
		object _speakerLock = new object();

		internal NetworkWindowViewModel(Settings appSettings, SpeakerCabinet speakers, IEventAggregator eventAggregator)
		{
			_eventAggregator = eventAggregator;
			_appSettings = appSettings;
			_speakerCabinet = speakers;

			RemoteSpeakers = new ObservableCollection<NetworkedSpeakerViewModel>();
			SyncableRemoteSpeakers = new ObservableCollection<NetworkedSpeakerViewModel>();

			_speakerCabinet.DidAddSpeaker += OnSpeakerListChanged;
			_speakerCabinet.DidRemoveSpeaker += OnSpeakerListChanged;

			CopyStatsCommand = new DelegateCommand(CopyStatsCommandExecuted);
			RebuildSpeakerList();
		}

		void OnSpeakerListChanged(object sender, SpeakerCabinetEventArgs e)
		{
			RebuildSpeakerList();
		}

		/// <summary>
		/// Replaces both lists wholesale, giving each kept speaker a fresh view model that reads
		/// its offset and ignored state from settings; when a speaker is syncable, the same
		/// instance goes into both lists.
		/// </summary>
		void RebuildSpeakerList()
		{
			// Invoke blocks until the delegate has run on the UI thread, because both collections
			// are bound to the window.
			Application.Current.Dispatcher.Invoke(delegate() {
				lock (_speakerLock) {

					RemoteSpeakers.Clear();
					SyncableRemoteSpeakers.Clear();

					// ToList makes a separate list, so sorting does not reorder the cabinet's own
					// collection.
					var sortedSpeakers = _speakerCabinet.AllSpeakers.ToList() ;
					sortedSpeakers.Sort();

					foreach (Speaker speaker in sortedSpeakers) {
						// Remote mics and the PC's own speakers (the local speaker) are never listed;
						// Airfoil-type speakers are listed but left out of the syncable set.
						if (speaker.SpeakerType == AudioDestinationType.RemoteMic || speaker.SpeakerType == AudioDestinationType.Local)
							continue;

						NetworkedSpeakerViewModel remote = new NetworkedSpeakerViewModel(speaker, _appSettings);
						remote.PropertyChanged += OnNetworkSpeakerChanged;

						RemoteSpeakers.Add(remote);

						if (speaker.SpeakerType != AudioDestinationType.Airfoil)
							SyncableRemoteSpeakers.Add(remote);
					}
				}
			});
		}

		/// <summary>
		/// Iterates a ToArray snapshot of the list. Each speaker's block (name line, one line per
		/// statistic, blank line) is built in its own builder and appended only if it completes, so
		/// a speaker that throws midway is logged and left out entirely while the others are still
		/// copied.
		/// </summary>
		void CopyStatsCommandExecuted(object state)
		{
			StringBuilder builder = new StringBuilder();

			foreach (NetworkedSpeakerViewModel viewModel in RemoteSpeakers.ToArray()) {
				try {
					StringBuilder statsBuilder = new StringBuilder();
					statsBuilder.AppendFormat("Speaker: {0}\n", viewModel.TheSpeaker.Name);

					foreach (var kvp in viewModel.Statistics) {
						statsBuilder.AppendFormat("{0}: {1}\n", kvp.Key, kvp.Value);
					}

					statsBuilder.AppendLine();
					builder.Append(statsBuilder.ToString());

				} catch(Exception) {
					Logger.Write("Speaker disappeared during stat copy.");
				}
			}

			Clipboard.SetText(builder.ToString());
		}

		/// <summary>
		/// Only SpeakerBuffer and ShouldShowSpeaker are acted on; the once-a-second Statistics
		/// notifications also arrive here and change nothing.
		/// </summary>
		void OnNetworkSpeakerChanged(object sender, PropertyChangedEventArgs e)
		{
			lock(_speakerLock) {

				NetworkedSpeakerViewModel viewModel = (NetworkedSpeakerViewModel)sender;

				if (e.PropertyName == "SpeakerBuffer") {
					// Stored under the speaker's identifier, so the offset is restored by the next
					// view model built for that speaker.
					_appSettings.Speaker_SyncSettings[viewModel.TheSpeaker.Identifier] = viewModel.SpeakerBuffer;
					_appSettings.Save();
					_appSettings.DidChangeCollection("Speaker_SyncSettings");

				} else if (e.PropertyName == "ShouldShowSpeaker") {

					if (viewModel.ShouldShowSpeaker) {
						_appSettings.Ignored_Speakers.Remove(viewModel.TheSpeaker.Identifier);
						_eventAggregator.GetEvent<SpeakerWasUnIgnored>().Publish(viewModel.TheSpeaker);

					} else if (_appSettings.Ignored_Speakers.Contains(viewModel.TheSpeaker.Identifier) == false) {
						_appSettings.Ignored_Speakers.Add(viewModel.TheSpeaker.Identifier);
						_eventAggregator.GetEvent<SpeakerWasIgnored>().Publish(viewModel.TheSpeaker);
					}

					_appSettings.Save();
					_appSettings.DidChangeCollection("Ignored_Speakers");
				}
			}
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
