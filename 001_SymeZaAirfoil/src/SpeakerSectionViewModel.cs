/*
 * Groups the speakers of one destination type into a list of SpeakerControlViewModel controls,
 * with a header name, icon and sort position set by that type. AddSpeaker and RemoveSpeaker keep
 * the private speaker list sorted and the Speakers collection in the same order, so a speaker's
 * index in one list is its control's index in the other. Each control is disposed when it is
 * removed, and Dispose removes and disposes all remaining controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows;
using SymeZa.AirTunes;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SymeZa.Airfoil
{
	internal class SpeakerSectionViewModel : INotifyPropertyChanged, IDisposable
	{
		public AudioDestinationType Type { get; private set; }

		public bool ShowHeader
		{
			// The local section shows no header; every other type does.
			get { return this.Type != AudioDestinationType.Local; }
		}

		public string Name { get; private set; }

		public ImageSource Icon { get; private set; }

		public int SortOrder { get; private set; }

		public ObservableCollection<SpeakerControlViewModel> Speakers { get; private set; }

		private List<Speaker> _speakerObjects;

		// Lock for _speakerObjects
		private object _speakerLock = new object();

		// Lock for Speakers
		private object _speakerUILock = new object();

		// Speaker properties that are common to all speaker types.
		private IEventAggregator _eventAggregator;
		private Settings _appSettings;

		// Callback that asks parent for a password if we need one to connect.
		private Func<string, string> _promptForPasswordCallback;

		// Callback for reporting when a speaker failed to connect.
		private Action<string> _displayErrorCallback;

		/// <summary>
		/// Stores the shared settings, event aggregator and callbacks so that every control built
		/// later gets the same ones.
		/// </summary>
		internal SpeakerSectionViewModel(AudioDestinationType type, Settings appSettings, IEventAggregator eventAggregator, SystemVolume sysVolume, Func<string, string> promptForPasswordCallback, Action<string> displayErrorCallback)
		{
			_promptForPasswordCallback = promptForPasswordCallback;
			_displayErrorCallback = displayErrorCallback;
			_eventAggregator = eventAggregator;
			_appSettings = appSettings;
			_speakerObjects = new List<Speaker>();
			this.Type = type;
			this.Speakers = new ObservableCollection<SpeakerControlViewModel>();
			ConfigurePropertiesFromType();
		}

		private void ConfigurePropertiesFromType()
		{
			// Only these four types are given a name, icon and order; for any other type,
			// including Local, Name and Icon stay null and SortOrder stays 0.
			if (this.Type == AudioDestinationType.Group)
			{
				this.Name = "GROUPS";
				this.Icon = Application.Current.FindResource("HeaderIconGroup") as ImageSource;
				this.SortOrder = 1;
			}
			else if (this.Type == AudioDestinationType.AirPlay)
			{
				this.Name = "SPEAKERS";
				this.Icon = Application.Current.FindResource("HeaderIconAirplay") as ImageSource;
				this.SortOrder = 2;
			}
			else if (this.Type == AudioDestinationType.Bluetooth)
			{
				this.Name = "BLUETOOTH DEVICES";
				this.Icon = Application.Current.FindResource("HeaderIconBluetooth") as ImageSource;
				this.SortOrder = 3;
			}
			else if (this.Type == AudioDestinationType.Chromecast)
			{
				this.Name = "CHROMECAST DEVICES";
				this.Icon = Application.Current.FindResource("HeaderIconAirplay") as ImageSource;
				this.SortOrder = 4;
			}
		}

		private void RebuildSpeakerControls()
		{
			lock (_speakerUILock)
			{
				// Remove all the current speaker controls.
				for (int controlIndex = this.Speakers.Count - 1; controlIndex >= 0; controlIndex--)
				{
					// Disposing before removal unhooks the control from its speaker, settings and
					// mute events.
					this.Speakers[controlIndex].Dispose();
					this.Speakers.RemoveAt(controlIndex);
				}

				// Re-sort the speaker details.
				_speakerObjects.Sort();

				// Re-add the controls in alphabetical order
				foreach (Speaker speaker in _speakerObjects)
				{
					SpeakerControlViewModel speakerVM = new SpeakerControlViewModel(speaker, _appSettings, _eventAggregator, _promptForPasswordCallback, _displayErrorCallback);
					this.Speakers.Add(speakerVM);
				}
			}
		}

		internal void AddSpeaker(Speaker speaker)
		{
			// Add and Remove both take _speakerLock before _speakerUILock, so the two locks are
			// always taken in the same order.
			lock (_speakerLock)
			{
				// Add the speaker to our array.
				_speakerObjects.Add(speaker);
				// Sorting after the add and then reading the index places the new control at the
				// matching position; for example, if the sort puts B between A and C, its index is
				// 1 and its control goes between theirs.
				_speakerObjects.Sort();
				int index = _speakerObjects.IndexOf(speaker);

				// Add it to the UI.
				lock (_speakerUILock)
				{
					// Building the control restores the speaker's saved volume and connects it at
					// once if it is listed for auto-transmit.
					SpeakerControlViewModel speakerVM = new SpeakerControlViewModel(speaker, _appSettings, _eventAggregator, _promptForPasswordCallback, _displayErrorCallback);
					this.Speakers.Insert(index, speakerVM);
				}
			}
		}

		internal void RemoveSpeaker(Speaker speaker)
		{
			lock (_speakerLock)
			{
				// The index is read before the speaker leaves the list, so it still matches its
				// control; for a speaker not in the list it is -1, the indexer throws, the
				// exception is logged, and the Remove below changes nothing.
				int index = _speakerObjects.IndexOf(speaker);

				// Remove it from the UI
				lock (_speakerUILock)
				{
					try
					{
						this.Speakers[index].Dispose();
						this.Speakers.RemoveAt(index);
					}
					catch (Exception ex)
					{
						Logger.Write("Exception while removing speaker: {0}", ex);
					}
				}

				// Remove it from our array.
				_speakerObjects.Remove(speaker);
			}
		}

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
			if (this.Speakers == null)
				return;

			// Walking backward means RemoveAt never shifts an index not yet visited.
			for (int index = this.Speakers.Count - 1; index >= 0; index--)
			{
				this.Speakers[index].Dispose();
				this.Speakers.RemoveAt(index);
			}
		}

		#endregion
	}
}
