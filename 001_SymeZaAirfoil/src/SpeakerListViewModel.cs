/*
 * Sorts the cabinet's speakers into sections by destination type and keeps those sections current
 * as speakers appear, disappear, or are ignored and unignored. Cabinet add and remove events and
 * the aggregator's ignore events all go through OnSpeakerAdded and OnSpeakerRemoved. Those
 * handlers marshal onto the UI thread with Dispatcher.Invoke and take _sectionLock.
 * SectionForSpeakerType finds or creates the section for a type, and a section is disposed and
 * removed once its last speaker goes. The default view sorts sections by SortOrder, so creation
 * order does not affect display.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.AirTunes;

namespace SymeZa.Airfoil
{
    class SpeakerListViewModel 
	    {
	    public ObservableCollection<SpeakerSectionViewModel>	SpeakerSections { get; private set; }
        /// <summary>
        /// Guards SpeakerSections. The handlers hold this lock while calling SectionForSpeakerType,
        /// which takes it again on the same thread; Monitor allows that.
        /// </summary>
        object _sectionLock = new object();

	    // INIT
	    SpeakerCabinet										_speakerCab;
        IEventAggregator													_eventAggregator;
        SystemVolume										_sysVolume;
        Settings											_appSettings;

        System.Func<string,string>		_promptForPasswordCallback;
        System.Action<string>			_displayErrorCallback;

        internal SpeakerListViewModel(
			SpeakerCabinet speakerCab, 
            Settings appSettings, 
            IEventAggregator eventAggregator, 
            System.Func<string,string> promptForPasswordCallback,
            System.Action<string> displayErrorCallback
        )
	        {
            _promptForPasswordCallback  = promptForPasswordCallback;
            _displayErrorCallback       = displayErrorCallback;
            _eventAggregator			= eventAggregator;
            // Created once and shared with every section this class creates.
            _sysVolume					= new SystemVolume();
            _appSettings				= appSettings;
            
            // AUDIO DESTINATIONS
            SpeakerSections = new ObservableCollection<SpeakerSectionViewModel>();
            // Sorting is set on the default collection view, so bindings that use it show sections
            // by SortOrder regardless of insertion order.
            System.Windows.Data.CollectionViewSource.GetDefaultView(SpeakerSections).SortDescriptions.Add(new SortDescription("SortOrder", ListSortDirection.Ascending));


            _eventAggregator.GetEvent<SpeakerWasIgnored>().Subscribe(OnSpeakerWasIgnored);
            _eventAggregator.GetEvent<SpeakerWasUnIgnored>().Subscribe(OnSpeakerWasUnignored);

            // EVENTS OF INTEREST
            _speakerCab	= speakerCab;
            _speakerCab.DidAddSpeaker += OnSpeakerAdded;
            _speakerCab.DidRemoveSpeaker += OnSpeakerRemoved;
	        }


        // Handlers for ignored speaker notifications
        void OnSpeakerWasIgnored(Speaker s)
            {
            // Ignoring a speaker is handled the same way as the speaker leaving the cabinet.
            OnSpeakerRemoved(this, new SpeakerCabinetEventArgs(s));
            }

        void OnSpeakerWasUnignored(Speaker s)
            {
            // OnSpeakerAdded returns early if the identifier is still in Ignored_Speakers, so this
            // only shows the speaker once it has been taken out of that list.
            OnSpeakerAdded(this, new SpeakerCabinetEventArgs(s));
            }


        // HELPER TO RETURN THE SECTION	
        SpeakerSectionViewModel SectionForSpeakerType(AudioDestinationType type)
            {
            SpeakerSectionViewModel	theSection	= null;

            AudioDestinationType sectionType;

            // The types SpeakerSectionViewModel names get their own sections (Local without a
            // header). Network speakers of every other type share the AirPlay section.
            if(type == AudioDestinationType.Local || type == AudioDestinationType.Group ||
               type == AudioDestinationType.Bluetooth || type == AudioDestinationType.Chromecast)
                sectionType = type;
            else
                sectionType = AudioDestinationType.AirPlay;

            // Finding and creating happen under one lock, so two callers cannot both add a section
            // of the same type.
            lock (_sectionLock)
                {
                // Look for a section matching that type
                foreach (SpeakerSectionViewModel s in SpeakerSections)
                    {
                    if (s.Type == sectionType)
                        {
                        theSection = s;
                        break;
                        }
                    }

                // If we didn't find a match, create a new section of that speaker type
                if (theSection == null)
                    {
                    // The new section is given the shared volume object, the settings, the
                    // aggregator and both callbacks.
                    theSection = new SpeakerSectionViewModel(sectionType, _appSettings, _eventAggregator, _sysVolume, _promptForPasswordCallback, _displayErrorCallback);
                    SpeakerSections.Add(theSection);
                    }
                }

            return theSection;
            }

        // HANDLERS
        void OnSpeakerRemoved(object sender, SpeakerCabinetEventArgs e)
	        {
            // Invoke runs the delegate on the UI thread and blocks the caller until it finishes,
            // so SpeakerSections only changes on that thread.
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
                {
                lock (_sectionLock)
                    {
                    // Remove it from whatever section it's in
                    SpeakerSectionViewModel vmToRemove = SectionForSpeakerType( e.Speaker.SpeakerType );
                    // SectionForSpeakerType never returns null and creates any missing section. A
                    // removal for a type with no section therefore adds an empty one, which the
                    // count check below disposes and removes again.
                    if (vmToRemove == null)
                        return;

                    vmToRemove.RemoveSpeaker(e.Speaker);
                    // A section is dropped as soon as its last speaker goes, and it is disposed
                    // before removal.
                    if (vmToRemove.Speakers.Count == 0)
                        {
                        vmToRemove.Dispose();
                        SpeakerSections.Remove(vmToRemove);
                        }
                    }
                NotifyPropertyChanged("SpeakerSections");
                });
	        }
    	
	    void OnSpeakerAdded(object sender, SpeakerCabinetEventArgs e)
		    {
            // The saved sync adjustment is applied before the ignore check, so ignored speakers
            // receive it too.
            if(_appSettings.Speaker_SyncSettings.ContainsKey(e.Speaker.Identifier))
                    e.Speaker.SyncAdjustment = _appSettings.Speaker_SyncSettings[e.Speaker.Identifier];
			
            // Ignored speakers are never placed in a section.
            if(_appSettings.Ignored_Speakers.Contains(e.Speaker.Identifier))
                return;
                
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
                {
                lock (_sectionLock)
                    {
                    // Put it into the appropriate section
                    SpeakerSectionViewModel vm = SectionForSpeakerType(e.Speaker.SpeakerType);
                    vm.AddSpeaker(e.Speaker);
                    }
                NotifyPropertyChanged("SpeakerSections");
                });
		    }

	    // BOILERPLATE
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
	}
