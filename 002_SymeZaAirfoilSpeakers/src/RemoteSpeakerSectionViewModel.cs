/*
 * Holds one section of the speaker list: a header, icon and sort rank chosen from the section
 * type, plus one RemoteSpeakerControlViewModel for each speaker dictionary it has been given.
 * AddSpeaker and RemoveSpeaker change the raw _speakerObjects list under _speakerLock. They then
 * have the UI thread rebuild every control from a copy of that list, synchronously. Dispose
 * releases the controls but leaves the raw list as it is.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Collections.ObjectModel;
using SymeZa.SlipstreamRemote;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Data;

namespace SymeZa.AirfoilSpeakers
{
	class RemoteSpeakerSectionViewModel : INotifyPropertyChanged, IDisposable
	{
		public ObservableCollection<RemoteSpeakerControlViewModel> RemoteSpeakers { get; private set; }
		public ImageSource HeaderImageSource { get; private set; }
		public string Header { get; private set; }
		public string SectionType { get; private set; }
		public int SortOrder { get; private set; }
		/// <summary>
		/// False for the local section, whose Header is null, so no header text is shown there.
		/// </summary>
		public bool ShowHeader { get { return Header != null && Header.Length > 0; } }
		
		/// <summary>
		/// _speakerUILock serialises rebuilds of RemoteSpeakers. _speakerLock guards only
		/// _speakerObjects and is held just long enough to add, remove or copy, never across a
		/// rebuild.
		/// </summary>
		object _speakerUILock = new object();
		object _speakerLock = new object();

		SSRSource _theSource;
		List<SSRSpeakerDictionary> _speakerObjects;

		public RemoteSpeakerSectionViewModel(SSRSource theSource, string sectionType)
		{
			_theSource = theSource;
			SectionType = sectionType;

			// Runs before any listener can subscribe, so its notifications reach no one; bindings
			// read the values when they attach.
			SetHeader();

			RemoteSpeakers = new ObservableCollection<RemoteSpeakerControlViewModel>();

			CollectionViewSource.GetDefaultView(RemoteSpeakers).SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));

			_speakerObjects = new List<SSRSpeakerDictionary>();

		}

		private void SetHeader()
		{
			// A type that matches no case leaves the image and Header null and SortOrder at 0,
			// which ranks it alongside the local section.
			switch(SectionType)
			{
				case "local":
					HeaderImageSource = Application.Current.FindResource("HeaderComputer") as ImageSource;
					Header = null;
					SortOrder = 0;
					break;

				case "group":
					HeaderImageSource = Application.Current.FindResource("HeaderGroup") as ImageSource;
					Header = "GROUPS";
					SortOrder = 1;
					break;

				case "airplay":
				case "remote":
					HeaderImageSource = Application.Current.FindResource("HeaderAirPlay") as ImageSource;
					Header = "SPEAKERS";
					SortOrder = 2;
					break;

				case "bluetooth":
					HeaderImageSource = Application.Current.FindResource("HeaderBT") as ImageSource;
					Header = "BLUETOOTH DEVICES";
					SortOrder = 3;
					break;
			}
			NotifyPropertyChanged("HeaderImageSource");
			NotifyPropertyChanged("Header");
			NotifyPropertyChanged("ShowHeader");
		}

		void RebuildSpeakerControls()
		{
			lock(_speakerUILock)
			{
				// Every control is disposed and recreated, even when only one speaker changed.
				// Reverse order keeps the RemoveAt indexes valid.
				for(int i=RemoteSpeakers.Count-1;i >= 0; i--)
				{
					RemoteSpeakers[i].Dispose();
					RemoteSpeakers.RemoveAt(i);
				}

				List<SSRSpeakerDictionary> speakers;
				lock(_speakerLock)
				{
					// Copying under the lock lets the loop below build new controls without
					// holding _speakerLock.
					speakers = new List<SSRSpeakerDictionary>(_speakerObjects);
				}

				foreach(SSRSpeakerDictionary speaker in speakers)
				{
					RemoteSpeakerControlViewModel speakerControl = new RemoteSpeakerControlViewModel(speaker, _theSource);
					RemoteSpeakers.Add(speakerControl);
				}
			}
		}

		internal void AddSpeaker(SSRSpeakerDictionary speaker)
		{
			lock(_speakerLock)
			{
				_speakerObjects.Add(speaker);
			}
			// Invoke is synchronous and waits until the UI thread finishes the rebuild; _speakerLock
			// is not held meanwhile. On the UI thread it runs inline.
			Application.Current.Dispatcher.Invoke(new Action(RebuildSpeakerControls));
		}

		internal void RemoveSpeaker(SSRSpeakerDictionary speaker)
		{
			lock(_speakerLock)
			{
				// Remove uses the list's equality and drops only the first match. An absent
				// speaker changes nothing but still triggers a rebuild.
				_speakerObjects.Remove(speaker);
			}
			Application.Current.Dispatcher.Invoke(new Action(RebuildSpeakerControls));
		}


		#region INotifyProperty

		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if(PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		public void Dispose()
		{
			if(RemoteSpeakers == null)
				return;

			for(int i=RemoteSpeakers.Count-1;i >= 0; i--)
			{
				RemoteSpeakers[i].Dispose();
				RemoteSpeakers.RemoveAt(i);
			}
		}
	}
}
