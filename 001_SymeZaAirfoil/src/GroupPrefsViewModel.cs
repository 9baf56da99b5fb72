/*
 * Keeps a list of per-group view models in step with the speaker cabinet's SpeakerGroups
 * collection and tracks which one is selected on the group preferences screen. The constructor
 * subscribes to that collection's CollectionChanged. Every change rebuilds the whole list, then
 * restores the selection by group Identifier. The add and remove commands only change the cabinet
 * and save settings, and the list is refreshed through the change handler. A newly added group is
 * selected and put into edit mode so it can be renamed at once.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System;
using System.Windows.Input;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.AirTunes;
using SymeZa.Hijacker;
using SymeZa.Transduction;
using SymeZa.Neurotransmitter;
using SymeZa.SlipstreamRemote;
using SymeZa.Epidermis;

namespace SymeZa.Airfoil
{
    internal class GroupPrefsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Rebuilt from scratch on each collection change, so the view model instances held here
        /// are replaced rather than updated.
        /// </summary>
        public ObservableCollection<SpeakerGroupViewModel> SpeakerGroupViewModels	{ get; private set; }

        private SpeakerCabinet				_speakers;
        private ObservableCollection<SpeakerGroup>	_speakerGroups;
        private SpeakerGroupViewModel		_selectedGroup;
        public SpeakerGroupViewModel SelectedGroup
		    {
		    get { return _selectedGroup; }
		    // Raises the notification even when the value is unchanged.
		    set { _selectedGroup = value; NotifyPropertyChanged("SelectedGroup"); }
		    }

        public ICommand						AddGroupCommand			{ get; private set; }
        public ICommand						RemoveGroupCommand		{ get; private set; }

        Settings	_appSettings;

        // LIFECYCLE
        internal GroupPrefsViewModel(Settings appSettings, SpeakerCabinet cab)
            {
            _appSettings  = appSettings;
            _speakers     = cab;
            // This is a reference to the cabinet's own collection, so the handler sees the live
            // list rather than a copy.
            _speakerGroups = _speakers.SpeakerGroups;
            _speakerGroups.CollectionChanged += SpeakerGroupCollectionChanged;

            // Create initial spekeer group view models
            SpeakerGroupViewModels = new ObservableCollection<SpeakerGroupViewModel>();
            CreateSpeakerGroupViewModels();
            // With no groups nothing is selected, which leaves RemoveGroupCommand unable to
            // execute.
            if(SpeakerGroupViewModels.Count > 0)
                SelectedGroup = SpeakerGroupViewModels[0];

            // Commands
            AddGroupCommand    = new DelegateCommand(ExecuteAddGroupCommand);
            RemoveGroupCommand = new DelegateCommand(ExecuteRemoveGroupCommand, CanExecuteRemoveGroupCommand);
            }

        // SpeakerGroup view model creation
        private void CreateSpeakerGroupViewModels()
            {
            // Clearing first means each call yields one view model per group, in collection order.
            SpeakerGroupViewModels.Clear();

            foreach(SpeakerGroup group in _speakerGroups)
                {
                SpeakerGroupViewModel speakerGroupViewModel = new SpeakerGroupViewModel(group, _speakers, _appSettings);
                SpeakerGroupViewModels.Add(speakerGroupViewModel);
                }
            }

        // Speaker group collection notification handling
        private void SpeakerGroupCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
            // Captured before the rebuild because the old instances are discarded, and matching by
            // Identifier finds the replacement. Example: with groups A and B and B selected,
            // removing A rebuilds the list to [B] and B is selected again. Removing B itself
            // leaves no match, so the first group is selected.
            SpeakerGroupViewModel previous = SelectedGroup;
            CreateSpeakerGroupViewModels();
            SelectedGroup = null;
            foreach(SpeakerGroupViewModel candidate in SpeakerGroupViewModels)
                {
                if (previous != null && previous.Group.Identifier == candidate.Group.Identifier)
                    SelectedGroup = candidate;
                }
            if (SelectedGroup == null && SpeakerGroupViewModels.Count > 0)
                SelectedGroup = SpeakerGroupViewModels[0];

            // Runs after the selection restore so that a newly added group overrides it.
            switch (e.Action) 
                {
                case NotifyCollectionChangedAction.Add:
                    // In the event a speaker group was added, enter edit mode on the new one (if need be)
                    foreach(SpeakerGroup group in e.NewItems)
                        {
                        foreach(SpeakerGroupViewModel vm in SpeakerGroupViewModels)
                            {
                            if (group.Identifier == vm.Group.Identifier)
                                {
                                SelectedGroup  = vm;
                                vm.IsEditing = true;
                                // Returns after the first new group that matches, so if several
                                // were added at once only that one enters edit mode.
                                return;
                                }
                            }
                        }
                    break;
                }
            }

        // SpeakerGroup list plumbing
        void ExecuteAddGroupCommand(object context) 
            {
            // Add group - prefs window will listen and update accordingly
            SpeakerGroup newGroup = new SpeakerGroup("Untitled Group");
            // If this adds to the SpeakerGroups collection, SpeakerGroupCollectionChanged then
            // selects the new group and starts editing it.
            _speakers.AddSpeakerGroup(newGroup);

            _appSettings.Save();
            }

        void ExecuteRemoveGroupCommand(object context) 
            {
            // Remove group - prefs window will listen and update accordingly
            SpeakerGroupViewModel vm = (SpeakerGroupViewModel) context;
            // The context must be a SpeakerGroupViewModel: any other type makes the cast throw,
            // and a null context fails when Group is read. CanExecute checks only SelectedGroup,
            // not this argument.
            _speakers.RemoveSpeakerGroup(vm.Group);

            _appSettings.Save();
            }

        bool CanExecuteRemoveGroupCommand(object context) 
            {
            if (SelectedGroup == null)
                return false;
            return true;
            }

	    // BOILERPLATE
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the property name when none is passed; the setters here pass
        /// names explicitly.
        /// </summary>
        public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
	}
