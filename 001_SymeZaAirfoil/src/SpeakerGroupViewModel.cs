/*
 * Wraps one SpeakerGroup for the preferences screen, exposing its name with a rename-and-cancel
 * edit mode and a list of speaker candidates whose check state drives group membership. The
 * candidate list combines every speaker the cabinet currently has with group members that are not
 * online. It is rebuilt whenever the cabinet adds or removes a speaker. Changing a candidate's
 * IsMember flows through SpeakerCandidateWasModified into AddSpeaker or RemoveSpeaker on the
 * group, which then raise MembershipList.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Data;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.AirTunes;
using SymeZa.Hijacker;
using SymeZa.Transduction;
using SymeZa.Neurotransmitter;
using SymeZa.SlipstreamRemote;
using SymeZa.Epidermis;

namespace SymeZa.Airfoil
{
    internal class SpeakerGroupViewModel : INotifyPropertyChanged
        {
        SpeakerGroup	_theGroup;
        public SpeakerGroup Group
		    {
		    get { return _theGroup; }
		    }

        bool			_isEditing;
        public bool		IsEditing
		    {
		    get { return _isEditing; }
		    set { _isEditing = value; NotifyPropertyChanged("IsEditing"); }
		    }


        Settings					_appSettings;
        SpeakerCabinet				_speakers;
        /// <summary>
        /// Holds the name copied when editing starts, so that cancel can restore it.
        /// </summary>
        string						_oldName;


        // DATA
        public string Name
		    {
		    get { return _theGroup.Name; }
		    // Writes straight to the group, so text typed during editing changes the group before
		    // any save or cancel.
		    set { _theGroup.Name = value; NotifyPropertyChanged("Name"); }
		    }

        public string MembershipList
		    {
		    get { return _theGroup.MembershipList; }
		    }

        public ObservableCollection<SpeakerCandidateViewModel>	AllSpeakerCandidates { get; private set; }

        public ICommand						ToggleEditModeCommand	{ get; private set; }
        public ICommand						CancelEditModeCommand	{ get; private set; }
        object _speakerCandidateLock = new object();

        // INIT
        internal SpeakerGroupViewModel(SpeakerGroup theGroup, SpeakerCabinet cab, Settings appSettings)
            {
            _appSettings	 = appSettings;
            _theGroup		 = theGroup;
            _speakers		 = cab;

            _speakers.DidAddSpeaker += OnlineSpeakerListChanged;
            _speakers.DidRemoveSpeaker += OnlineSpeakerListChanged;

            IsEditing		 = false;

            AllSpeakerCandidates = new ObservableCollection<SpeakerCandidateViewModel>();
            // Lets WPF bindings accept changes to this collection made on other threads, provided
            // those threads hold this same lock, as BuildAllSpeakerCandidates does.
            BindingOperations.EnableCollectionSynchronization(AllSpeakerCandidates, _speakerCandidateLock);
            BuildAllSpeakerCandidates();


            ToggleEditModeCommand = new DelegateCommand(ExecuteToggleEditModeCommand);
            CancelEditModeCommand = new DelegateCommand(ExecuteCancelEditModeCommand, CanExecuteCancelEditModeCommand);
            }

        void OnlineSpeakerListChanged(object sender, SpeakerCabinetEventArgs e)
            {
            BuildAllSpeakerCandidates();
            }

		#region Commands
        void ExecuteToggleEditModeCommand(object context) 
            {
            IsEditing = !IsEditing;

            // Entering edit mode records the current name, and leaving it persists the settings,
            // so a rename is saved only on the second toggle.
            if (IsEditing)
                _oldName = string.Copy(Name);
            else
                _appSettings.Save();
            }

        void ExecuteCancelEditModeCommand(object context) 
            {
            // Because CanExecute requires edit mode, this flip ends editing before the recorded
            // name is put back.
            IsEditing = !IsEditing;
            Name = _oldName;
            }

        bool CanExecuteCancelEditModeCommand(object context)
            {
            return IsEditing;
            }

        #endregion Commands


        void BuildAllSpeakerCandidates()
            {
            lock(_speakerCandidateLock)
                {
                // Each rebuild discards the old candidates and creates new ones with fresh
                // handlers.
                AllSpeakerCandidates.Clear();

                List<Speaker> allSpeakers = _speakers.AllSpeakers.ToList();
                Dictionary<string,string> uid2Name = new Dictionary<string, string>();

                foreach(Speaker speaker in allSpeakers)
                    {
                    // PropertyChanged is attached only after construction, so the IsMember value
                    // set here does not call back into AddSpeaker.
                    SpeakerCandidateViewModel cand = new SpeakerCandidateViewModel(speaker.Name, speaker.Identifier, true, ContainsSpeaker(speaker.Identifier) );
                    cand.PropertyChanged += SpeakerCandidateWasModified;

                    AllSpeakerCandidates.Add( cand );
                    // Dictionary.Add throws ArgumentException if the cabinet lists the same
                    // Identifier twice.
                    uid2Name.Add(speaker.Identifier, speaker.Name);
                    }

                // Add any offline speakers
                foreach(var kvp in _theGroup.MembershipSnapshot)
                    {
                    // Example: the snapshot holds X and Y but only X is online. X is already
                    // listed, and Y is added as a checked offline entry shown with the offline
                    // suffix.
                    if(!uid2Name.ContainsKey(kvp.Key) )
                        {
                        SpeakerCandidateViewModel cand = new SpeakerCandidateViewModel(kvp.Value, kvp.Key, false, true );
                        cand.PropertyChanged += SpeakerCandidateWasModified;
                        AllSpeakerCandidates.Add(cand);
                        }
                    }
                }
            }

        void SpeakerCandidateWasModified(object sender, PropertyChangedEventArgs e)
            {
            SpeakerCandidateViewModel vm = (SpeakerCandidateViewModel) sender;

            // Only IsMember changes matter here; IsOnline changes are ignored.
            if (e.PropertyName == "IsMember")
                {
                if (vm.IsMember)
                    AddSpeaker(vm.ID);
                else
                    RemoveSpeaker(vm.ID);
                }
            }


        // Membership
        internal void		AddSpeaker(string identifier)
            {
            Speaker speaker = _speakers.SpeakerWithIdentifier(identifier);
            // A speaker unknown to the cabinet is not added, and in that case MembershipList is
            // not raised.
            if (speaker != null)
                {
                _theGroup.AddSpeaker( speaker );
                NotifyPropertyChanged("MembershipList");
                }
            }

        internal void		RemoveSpeaker(string identifier)
            {
            _theGroup.RemoveSpeaker( identifier );
            // For a speaker that is not online, the list is rebuilt so its offline entry reflects
            // the group after the removal.
            if(_speakers.SpeakerWithIdentifier( identifier ) == null)
                BuildAllSpeakerCandidates();
            NotifyPropertyChanged("MembershipList");
            }

        internal bool		ContainsSpeaker(string identifier)
            {
            return _theGroup.ContainsSpeaker( identifier );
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
