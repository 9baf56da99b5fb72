/*
 * Builds the speaker checklist for the auto-transmit preference, backed by the
 * AutoTransmit_Speakers settings entry that maps speaker identifiers to names. The list holds
 * every speaker the cabinet currently has, with those found in settings checked, plus saved
 * entries whose speaker is not online. It is rebuilt whenever the cabinet adds or removes a
 * speaker. Checking or unchecking a candidate writes the change to settings at once.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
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
    class TransmissionPrefsViewModel : INotifyPropertyChanged
	    {
        public Settings AppSettings
            {
            get { return _appSettings; }
            private set { _appSettings = value; }
            }

        public ObservableCollection<SpeakerCandidateViewModel>	AllSpeakerCandidates { get; private set; }
        SpeakerCabinet				_speakers;
        Settings					_appSettings;

        object _speakerCandidateLock = new object();

        // INIT
        internal TransmissionPrefsViewModel(Settings appSettings, SpeakerCabinet cab)
            {
            _appSettings	 = appSettings;
            _speakers		 = cab;

            _speakers.DidAddSpeaker += OnlineSpeakerListChanged;
            _speakers.DidRemoveSpeaker += OnlineSpeakerListChanged;

            AllSpeakerCandidates = new ObservableCollection<SpeakerCandidateViewModel>();
            // Lets WPF bindings accept changes made on other threads while those threads hold this
            // lock, which BuildAllSpeakerCandidates takes.
            BindingOperations.EnableCollectionSynchronization(AllSpeakerCandidates, _speakerCandidateLock);
            BuildAllSpeakerCandidates();
            }

        void OnlineSpeakerListChanged(object sender, SpeakerCabinetEventArgs e)
            {
            BuildAllSpeakerCandidates();
            }


        void BuildAllSpeakerCandidates()
            {
            lock(_speakerCandidateLock)
                {
                AllSpeakerCandidates.Clear();
                List<Speaker> allSpeakers = _speakers.AllSpeakers.ToList();
                var uid2Name = new Dictionary<string,string>();

                foreach (Speaker speaker in allSpeakers)
                    {
                    // Membership comes only from the settings keys, not from any group.
                    bool memberStatus = _appSettings.AutoTransmit_Speakers.ContainsKey(speaker.Identifier);
                    SpeakerCandidateViewModel cand = new SpeakerCandidateViewModel(speaker.Name, speaker.Identifier, true, memberStatus );
                    cand.PropertyChanged += SpeakerCandidateWasModified;
                    AllSpeakerCandidates.Add( cand );
                    // Dictionary.Add throws ArgumentException if the cabinet lists the same
                    // Identifier twice.
                    uid2Name.Add(speaker.Identifier, speaker.Name);
                    }

                // Add any offline speakers
                foreach(var kvp in _appSettings.AutoTransmit_Speakers)
                    {
                    // Entries saved earlier for speakers that are not online appear checked and
                    // offline, using the stored name.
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

            if (e.PropertyName == "IsMember")
                {
                if (vm.IsMember)
                    AppSettings.AutoTransmit_Speakers.Add(vm.ID, vm.Name);
                else
                    AppSettings.AutoTransmit_Speakers.Remove(vm.ID);
                AppSettings.Save();
                // Saves first, then tells the settings object the collection changed.
                AppSettings.DidChangeCollection("AutoTransmit_Speakers");

                // Unchecking an offline entry removes its settings key, so the rebuild drops it
                // from the list. Online entries stay listed and need no rebuild.
                if(!vm.IsOnline)
                    BuildAllSpeakerCandidates();
                }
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
