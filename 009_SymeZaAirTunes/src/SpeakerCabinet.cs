// SKELETON: issue 13 ([speaker-cabinet]) writes this class. It declares only the members that the sender
// app (001) and SSR/SSRController.cs call, with their shapes; the bodies that do real work throw.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SymeZa.SlipstreamRemote;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// The sender's one handle on its speakers: discovery, the speaker list, groups, and audio to
    /// every active speaker.
    /// </summary>
    public class SpeakerCabinet : IDisposable
    {
        public event EventHandler<SpeakerCabinetEventArgs> DidAddSpeaker;
        public event EventHandler<SpeakerCabinetEventArgs> DidRemoveSpeaker;
        public event EventHandler<bool> ActiveSpeakersChanged;
        public event EventHandler DidSeeBluetoothSpeaker;
        public event EventHandler<SpeakerAuthenticatedEventArgs> SpeakerAuthenticated;

        public SpeakerCabinet(int bufferMs, Guid outputDevice, IMetadataProvider metadataProvider,
                              ISourceInterface sourceInterface, ObservableCollection<SpeakerGroup> speakerGroups,
                              bool bluetoothEnabled, Dictionary<string, Dictionary<string, object>> pairVerifyTokens)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<Speaker> AllSpeakers
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The speakers and the groups, sorted.
        /// </summary>
        public Speaker[] CombinedSpeakers
        {
            get { throw new NotImplementedException(); }
        }

        public ObservableCollection<SpeakerGroup> SpeakerGroups { get; private set; }

        public IMetadataProvider MetadataProvider { get; private set; }

        public string DACPID { get; private set; }

        public bool BluetoothEnabled { get; set; }

        public bool ReverseConnectEnabled
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public bool RemoteControlEnabled
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        public void Start()
        {
            throw new NotImplementedException();
        }

        public void Stop()
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }

        public bool HasActiveSpeakers()
        {
            throw new NotImplementedException();
        }

        public void DisconnectAll()
        {
            throw new NotImplementedException();
        }

        public void RaiseVolume()
        {
            throw new NotImplementedException();
        }

        public void LowerVolume()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 16-bit stereo samples from the source with that process id, for every connected speaker.
        /// </summary>
        public void ProcessAudio(int sourcePid, short[] data)
        {
            throw new NotImplementedException();
        }

        public Speaker SpeakerWithIdentifier(string identifier)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// By Identifier.
        /// </summary>
        public Speaker RemoteSpeakerForLongName(string longName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// By MacAddress.
        /// </summary>
        public Speaker RemoteSpeakerForNetworkID(string networkID)
        {
            throw new NotImplementedException();
        }

        public void AddSpeakerGroup(SpeakerGroup group)
        {
            throw new NotImplementedException();
        }

        public void RemoveSpeakerGroup(SpeakerGroup group)
        {
            throw new NotImplementedException();
        }
    }
}
