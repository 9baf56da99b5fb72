/*
 * Builds the grouped speaker list for one audio provider. Speakers from the provider's
 * TheSSRSource are sorted into local, group and remote sections, each a
 * RemoteSpeakerSectionViewModel, and the default view orders the sections by SortOrder. Every
 * RemoteSpeakerListChanged event triggers a full rebuild on the UI thread that disposes all
 * sections and recreates them. RemoteSpeakersVisible starts from the settings and is saved back to
 * them by ToggleRemoteSpeakersCommand.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.SlipstreamRemote;
using SymeZa.Epidermis;
using System.Windows;
using System.Windows.Data;
using SymeZa.Neurotransmitter;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace SymeZa.AirfoilSpeakers
{
	class RemoteSpeakerListViewModel : INotifyPropertyChanged
	{
		#region Properties

		public ObservableCollection<RemoteSpeakerSectionViewModel> RemoteSpeakerSections { get; private set; }

		AudioProvider _currentProvider;
		public DelegateCommand ToggleRemoteSpeakersCommand { get; private set; }
		Settings _appSettings;

		public bool RemoteSpeakersVisible { get { return _remoteSpeakersVisible; } set { _remoteSpeakersVisible = value; NotifyPropertyChanged("RemoteSpeakersVisible");} }

		#endregion

		#region Fields

		bool _remoteSpeakersVisible;
		object _remoteSpeakerLock = new object();
		#endregion

		#region Methods
		public RemoteSpeakerListViewModel(AudioProvider provider, Settings appSettings)
		{
			_currentProvider = provider;
			_appSettings = appSettings;

			RemoteSpeakerSections = new ObservableCollection<RemoteSpeakerSectionViewModel>();


			// Set through the property, so NotifyPropertyChanged runs, but no handler can be
			// attached yet inside the constructor, so it reaches no listener.
			RemoteSpeakersVisible = _appSettings.RemoteSectionIsOpen;


			ToggleRemoteSpeakersCommand = new DelegateCommand(ToggleRemoteSpeakersCommandExecuted);

			// Without an SSR source no list events are hooked and no sections are built, so
			// RemoteSpeakerSections stays empty for this provider.
			if(_currentProvider.TheSSRSource != null)
			{

				_currentProvider.TheSSRSource.RemoteSpeakerListChanged += OnRemoteSpeakerListChanged;

				// Sorting the default view lets sections be appended in whatever order speakers
				// arrive, yet shown as local (0), group (1), then remote (2).
				CollectionViewSource.GetDefaultView(RemoteSpeakerSections).SortDescriptions.Add(new System.ComponentModel.SortDescription("SortOrder", System.ComponentModel.ListSortDirection.Ascending));

				Application.Current.Dispatcher.Invoke(new Action(() => 
				{
					RebuildSpeakerSections();
				}));
			}
		}

		void ToggleRemoteSpeakersCommandExecuted(object context)
		{
			RemoteSpeakersVisible = !RemoteSpeakersVisible;
			_appSettings.RemoteSectionIsOpen = RemoteSpeakersVisible;
		}

		void OnRemoteSpeakerListChanged(object sender, EventArgs e)
		{
			Application.Current.Dispatcher.Invoke(new Action(() => 
			{
				RebuildSpeakerSections();
			}));
		}

		/// <summary>
		/// Any type other than local or group maps to remote, so the remote section collects every
		/// other type. A section is created and added the first time its type is asked for, so
		/// after a rebuild at most three sections exist.
		/// </summary>
		RemoteSpeakerSectionViewModel SpeakerSectionForType(string type)
		{
			string sectionType;

			if(type == "local")
			{
				sectionType = "local";
			}
			else if(type == "group")
			{
				sectionType = "group";
			}
			else
			{
				sectionType = "remote";
			}

			foreach(RemoteSpeakerSectionViewModel section in RemoteSpeakerSections)
			{
				if(section.SectionType == sectionType)
					return section;
			}

			RemoteSpeakerSectionViewModel newSection = new RemoteSpeakerSectionViewModel(_currentProvider.TheSSRSource, sectionType);
			RemoteSpeakerSections.Add(newSection);

			return newSection;
		}

		void RebuildSpeakerSections()
		{
			lock(_remoteSpeakerLock)
			{
				// Walks backwards so RemoveAt never shifts an index still to be visited. Each
				// section is disposed first so its speaker controls are released.
				for(int i=RemoteSpeakerSections.Count-1;i >= 0; i--)
				{
					RemoteSpeakerSections[i].Dispose();
					RemoteSpeakerSections.RemoveAt(i);
				}

				// ToArray takes a snapshot of the source list, so the loop runs over a separate
				// array.
				foreach(SSRSpeakerDictionary speaker in _currentProvider.TheSSRSource.RemoteSpeakers.ToArray())
				{
					// A missing type is written back onto the speaker dictionary itself as remote,
					// so later reads of that speaker also see remote.
					if(speaker.Type == null)
						speaker.Type = "remote";

					SpeakerSectionForType(speaker.Type).AddSpeaker(speaker);
				}
			}
		}

		#endregion

		#region INotifyProperty

		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if(PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}
}
