/*
 * Acts as a single speaker whose connection and playback calls fan out to its member speakers.
 * Members are tracked in two maps: every member's identifier to its name, including offline ones,
 * and the online subset to its live Speaker object. Membership changes update the maps under
 * _speakerLock, then raise PropertyChanged for MembershipList after the lock is released. Connect,
 * BypassConnect, DisconnectNow, ResetAudioPlayer and Flush act only on online members, and the
 * group sets its own state around those calls. Volume, sync adjustment and audio processing do
 * nothing on the group itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SymeZa.AirTunes.Net;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Newtonsoft.Json.Utilities;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// JSON reading and writing of groups goes through SpeakerGroupSerializer instead of default
    /// member serialization.
    /// </summary>
    [JsonConverterAttribute(typeof(SpeakerGroupSerializer))]
    public class SpeakerGroup : Speaker, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds every member, online or offline, keyed by Identifier. A name is captured when the
        /// member is added, and SpeakerCameOnline does not refresh it.
        /// </summary>
        Dictionary<String, string> _groupMemberIDToName;
        /// <summary>
        /// Holds only online members. Entries are added by AddSpeaker, or by SpeakerCameOnline only
        /// for known members, so its keys stay a subset of _groupMemberIDToName's.
        /// </summary>
        Dictionary<String, Speaker> _groupMemberIDToSpeaker;
        /// <summary>
        /// Guards both maps. The fan-out methods call into member speakers while holding it.
        /// </summary>
        object _speakerLock = new object();
        // An ImageSource, held as object so that Mono (no WPF) can load the class (and the sender's Settings, which hold groups).
        object _icon = null;
        bool _isMuted = false;
        string _groupName;
        private Guid _groupGuid;
        
        #region Base Parameters
        public override string Identifier
        {
            get 
            {
                // Returns the Guid in its default hyphenated form. The setter's Guid.Parse throws
                // on any text that is not a Guid.
                return _groupGuid.ToString();
            }
            set 
            {
                _groupGuid = Guid.Parse(value);
            }
        }

        public override string MacAddress
        {
            get { return ""; }
        }

        public override AudioDestinationType SpeakerType
        {
            get { return AudioDestinationType.Group; }
        }

        public override ConnectionState State
        {
            get 
            {
                return this.mState; 
            }
        }
        #endregion

        public override SpeakerAuthorizationType AuthorizationType
        {
            get { return SpeakerAuthorizationType.None; }
        }

        public override SpeakerOutputType OutputType
        {
            get { return SpeakerOutputType.Unknown; }
        }

        public override String AggregateType
        {
            get { return "local"; }
        }

        public override float SyncAdjustment
        {
            get
            {
                return 0;
            }
            set
            {
                return;
            }
        }

        protected override object IconImage
        {
            get
            {
                // Loaded on first use and cached once non-null.
                if (_icon == null)
                {
                    _icon = SpeakerIconManager.Instance.MachineImageFromName("SpeakerGroup", false);
                }

                return _icon;
            }
        }

        public int MemberCount
        {
            get
            {
                // Counts offline members too. With three members and one offline, MemberCount is 3
                // and OnlineCount is 2.
                return _groupMemberIDToName.Count;
            }
        }

        public int OnlineCount
        {
            get
            {
                return _groupMemberIDToSpeaker.Count;
            }
        }
        
        public override string Name
        {
            get
            {
                return _groupName;
            }
            set
            {
                this._groupName = value;
                // Raises the speaker state change before the PropertyChanged notification for
                // Name.
                OnSpeakerStateDidChange();

                NotifyPropertyChanged("Name");
            }
        }

        public String MembershipList
        {
            get
            {
                List<string> membershipNames;

                lock (_speakerLock)
                {
                    // Names are copied under the lock and sorted outside it. Members "Kitchen" and
                    // "Den" give "Den, Kitchen", and an empty group gives an empty string.
                    membershipNames = _groupMemberIDToName.Values.ToList();
                }

                membershipNames.Sort();

                return String.Join(", ", membershipNames);
            }
        }

        public override float Volume
        {
            get
            {
                return 0;
            }
            set
            {
                return;
            }
        }

        #region Initialization

        public SpeakerGroup(string groupName)
        {
            _groupName = groupName;
            _groupGuid = Guid.NewGuid();

            _groupMemberIDToSpeaker = new Dictionary<string, Speaker>();
            _groupMemberIDToName = new Dictionary<string, string>();
        }
        #endregion

        public Dictionary<string, string> MembershipSnapshot
        {
            get
            {
                lock (_speakerLock)
                {
                    // Returns a copy, so callers can enumerate it without the lock, and editing it
                    // does not change the group.
                    return new Dictionary<string, string>(_groupMemberIDToName);
                }
            }
        }

        #region Group operations

        public void AddSpeaker(Speaker s)
        {
            lock (_speakerLock)
            {
                // Indexer assignment means re-adding an existing identifier overwrites its name
                // and speaker instead of throwing.
                _groupMemberIDToName[s.Identifier] = s.Name;
                _groupMemberIDToSpeaker[s.Identifier] = s;
            }

            NotifyPropertyChanged("MembershipList");
            
            OnSpeakerStateDidChange();
        }

        public void AddOfflineSpeaker(String id, String name)
        {
            lock (_speakerLock)
            {
                // Records a member with no live speaker. Unlike AddSpeaker, it raises no speaker
                // state change.
                _groupMemberIDToName[id] = name;
            }

            NotifyPropertyChanged("MembershipList");
        }

        public void RemoveSpeaker(String identifier)
        {
            lock (_speakerLock)
            {
                // Removing an identifier that is not present is a no-op in both maps.
                _groupMemberIDToName.Remove(identifier);
                _groupMemberIDToSpeaker.Remove(identifier);
            }

            NotifyPropertyChanged("MembershipList");

            OnSpeakerStateDidChange();
        }

        public void SpeakerCameOnline(Speaker s)
        {
            lock (_speakerLock)
            {
                // Speakers that are not members are ignored, so coming online never adds a member.
                if (_groupMemberIDToName.ContainsKey(s.Identifier))
                {
                    _groupMemberIDToSpeaker[s.Identifier] = s;
                }
            }

            NotifyPropertyChanged("MembershipList");
            
        }

        public void SpeakerGoingOffline(Speaker s)
        {
            lock (_speakerLock)
            {
                // Only the live speaker entry is dropped, and the member stays listed by name.
                if (_groupMemberIDToName.ContainsKey(s.Identifier))
                {
                    _groupMemberIDToSpeaker.Remove(s.Identifier);
                }
            }

            NotifyPropertyChanged("MembershipList");
            
        }

        public bool ContainsSpeaker(String identifier)
        {
            lock (_speakerLock)
            {
                return _groupMemberIDToName.ContainsKey(identifier);
            }
        }
        #endregion

        #region Property Notifications
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                // Raised synchronously on the calling thread.
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        public override String ToString()
        {
            return this.MembershipList;
        }

        /*
         * public interface
         */

        public override void Connect(bool isRemote)
        {
            // Connects without a password.
            Connect(null, isRemote);
        }

        public override void Connect(string password, bool isRemote)
        {
            // The group goes to WaitingForConnect first and to Connected after looping. This
            // happens whatever the members do, and also when no member is online. Each member is
            // called with the overload without a password, so the password given here is not
            // passed on.
            this.SetState(ConnectionState.WaitingForConnect);

            lock (_speakerLock)
            {
                foreach (string id in _groupMemberIDToSpeaker.Keys)
                {
                    _groupMemberIDToSpeaker[id].Connect(isRemote);
                }
            }

            this.SetState(ConnectionState.Connected);
        }

        public override void BypassConnect()
        {
            lock (_speakerLock)
            {
                // Unlike Connect, no intermediate waiting state is set before the members are
                // bypass-connected.
                foreach (string id in _groupMemberIDToSpeaker.Keys)
                {
                    _groupMemberIDToSpeaker[id].BypassConnect();
                }
            }

            this.SetState(ConnectionState.BypassConnected);
        }

        public override void Disconnect()
        {
            // A plain disconnect on a group is the same as an immediate one.
            this.DisconnectNow();
        }

        public override void DisconnectNow()
        {
            // Mirrors Connect: WaitingForDisconnect, then every online member's DisconnectNow,
            // then Disconnected.
            this.SetState(ConnectionState.WaitingForDisconnect);

            lock (_speakerLock)
            {
                foreach (string id in _groupMemberIDToSpeaker.Keys)
                {
                    _groupMemberIDToSpeaker[id].DisconnectNow();
                }
            }

            this.SetState(ConnectionState.Disconnected);
        }

		public override void ResetAudioPlayer(Guid deviceID)
		{
			lock (_speakerLock)
			{
				foreach (string id in _groupMemberIDToSpeaker.Keys)
				{
					// The same device identifier is passed to every online member.
					_groupMemberIDToSpeaker[id].ResetAudioPlayer(deviceID);
				}
			}
		}

		public override void Flush()
		{
			lock (_speakerLock)
			{
				foreach (string id in _groupMemberIDToSpeaker.Keys)
				{
					// Offline members are not flushed. When they come online they are only added
					// to the online map.
					_groupMemberIDToSpeaker[id].Flush();
				}
			}
		}

        /// <summary>
        /// Empty body, so the group handles no audio itself.
        /// </summary>
        internal override void ProcessAudio(short[] data, IList<RtpPacket> packetList, ulong timestamp, UInt16 seqNum)
        {

        }

        public override void SetState(ConnectionState state)
        {
            // Logs the change, stores it in mState, which the State property returns, then raises
            // the speaker state change.
            Logger.Write("Setting {0} to {1}", Name, System.Enum.GetName(typeof(ConnectionState), state));
            
            this.mState = state;
            this.OnSpeakerStateDidChange();
        }

        internal void SetNowPlayingTimestamp(ulong timestampNowPlaying, TimeSpan playerTime)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // On explicit disposal, online members are disconnected before base disposal runs.
                this.DisconnectNow();
            }

            base.Dispose(disposing);
        }
    }
}
