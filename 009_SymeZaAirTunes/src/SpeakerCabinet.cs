using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using Mono.Zeroconf;
using SymeZa.AirTunes.Net;
using SymeZa.AirTunes.SSR;
using SymeZa.Cytokine;
using SymeZa.SlipstreamRemote;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// The sender's one handle on its speakers: discovery, the speaker list, groups, and audio to
    /// every active speaker. Its events are raised on the thread that causes them: a Zeroconf
    /// browser's for speakers that come and go, a speaker's for changes of state.
    /// </summary>
    public class SpeakerCabinet : IDisposable
    {
        const string kRaopServiceString = "_raop._tcp.";
        const string kAirfoilSpeakerServiceString = "_airfoilspeaker._tcp.";
        const string kLocalDomain = "local.";
        const int kFramesPerBlock = 352;
        const int kSamplesPerBlock = kFramesPerBlock * 2;
        const float kVolumeStep = 0.1f;

        /// <summary>
        /// Audio that comes after a longer pause than this starts a new timeline.
        /// </summary>
        static readonly TimeSpan kTimelineGap = TimeSpan.FromSeconds(1);

        readonly List<Speaker> mSpeakers = new List<Speaker>();
        readonly Dictionary<string, Speaker> mServices = new Dictionary<string, Speaker>();
        readonly List<ServiceBrowser> mBrowsers = new List<ServiceBrowser>();
        readonly CCBrowser mCastBrowser;
        readonly int mBufferMs;
        readonly Dictionary<string, Dictionary<string, object>> mPairVerifyTokens;
        readonly SSRController mSSRController;
        readonly LocalSpeaker mLocalSpeaker;
        readonly object mActiveLock = new object();
        bool mHadActiveSpeakers;

        readonly object mAudioLock = new object();
        readonly short[] mBlock = new short[kSamplesPerBlock];
        int mBlockCount;
        ulong mTimestamp;
        ushort mSeqNum;
        int? mLastPid;
        DateTime mLastAudio;

        public event EventHandler<SpeakerCabinetEventArgs> DidAddSpeaker;
        public event EventHandler<SpeakerCabinetEventArgs> DidRemoveSpeaker;
        public event EventHandler<bool> ActiveSpeakersChanged;
        public event EventHandler DidSeeBluetoothSpeaker;
        public event EventHandler<SpeakerAuthenticatedEventArgs> SpeakerAuthenticated;

        /// <summary>
        /// The local speaker keeps bufferMs of audio ahead on outputDevice. The pair-verify tokens are
        /// those kept by speaker Identifier; the groups are kept up to date with their members'
        /// speakers. Throws AirTunesBonjourException when the Zeroconf service can't be reached.
        /// </summary>
        public SpeakerCabinet(int bufferMs, Guid outputDevice, IMetadataProvider metadataProvider,
                              ISourceInterface sourceInterface, ObservableCollection<SpeakerGroup> speakerGroups,
                              bool bluetoothEnabled, Dictionary<string, Dictionary<string, object>> pairVerifyTokens)
        {
            MetadataProvider = metadataProvider;
            SpeakerGroups = speakerGroups ?? new ObservableCollection<SpeakerGroup>();
            BluetoothEnabled = bluetoothEnabled;
            mPairVerifyTokens = pairVerifyTokens ?? new Dictionary<string, Dictionary<string, object>>();

            var random = new byte[12];
            RandomNumberGenerator.Create().GetBytes(random);
            DACPID = BitConverter.ToString(random, 0, 8).Replace("-", "");
            // The timeline starts at a random point, but late enough for the local speaker's, two
            // seconds behind, not to start below zero.
            mTimestamp = BitConverter.ToUInt32(random, 8) % 0x7FFFFFFF + 2 * 44100;
            mSeqNum = BitConverter.ToUInt16(random, 8);

            mBufferMs = bufferMs;
            mLocalSpeaker = new LocalSpeaker(outputDevice, bufferMs);
            mCastBrowser = new CCBrowser(metadataProvider.MainAppLabel, metadataProvider.MainAppIcon);
            try
            {
                mBrowsers.Add(new ServiceBrowser());
                mBrowsers.Add(new ServiceBrowser());
                mSSRController = new SSRController(this, sourceInterface);
            }
            catch (MissingProviderException ex)
            {
                throw new AirTunesBonjourException("The Zeroconf service can't be reached.", ex);
            }
            MetadataProvider.MetadataDidUpdate += OnMetadataDidUpdate;
        }

        /// <summary>
        /// The local speaker and the remote speakers found, without the groups.
        /// </summary>
        public IEnumerable<Speaker> AllSpeakers
        {
            get
            {
                lock (mSpeakers)
                {
                    return mSpeakers.ToArray();
                }
            }
        }

        /// <summary>
        /// The speakers and the groups, sorted.
        /// </summary>
        public Speaker[] CombinedSpeakers
        {
            get
            {
                Speaker[] speakers = AllSpeakers.Concat(SpeakerGroups.ToArray()).ToArray();
                Array.Sort(speakers);
                return speakers;
            }
        }

        public ObservableCollection<SpeakerGroup> SpeakerGroups { get; private set; }

        public LocalSpeaker TheLocalSpeaker
        {
            get { return mLocalSpeaker; }
        }

        public IMetadataProvider MetadataProvider { get; private set; }

        /// <summary>
        /// This sender's DACP ID (64 bits in hexadecimal), which the speakers are told and remote
        /// controls authenticate with.
        /// </summary>
        public string DACPID { get; private set; }

        /// <summary>
        /// No Bluetooth speakers are looked for: this is kept for the settings' sake.
        /// </summary>
        public bool BluetoothEnabled { get; set; }

        /// <summary>
        /// Whether remote controls (receivers) may connect and disconnect speakers.
        /// </summary>
        public bool ReverseConnectEnabled
        {
            get { return mSSRController.SSREnabled; }
            set { mSSRController.SSREnabled = value; }
        }

        /// <summary>
        /// Whether remote controls may control the source's player.
        /// </summary>
        public bool RemoteControlEnabled
        {
            get { return mSSRController.RemoteControlEnabled; }
            set { mSSRController.RemoteControlEnabled = value; }
        }

        public HijackAndConnectDelegate RemoteConnectionDelegate { get; set; }

        /// <summary>
        /// Adds the local speaker and the groups, then looks for speakers on the network.
        /// </summary>
        public void Start()
        {
            AddSpeaker(mLocalSpeaker, null);
            AnnounceGroups();
            Browse(mBrowsers[0], kRaopServiceString);
            Browse(mBrowsers[1], kAirfoilSpeakerServiceString);
            mCastBrowser.PropertyChanged += OnCastDevicesChanged;
            mCastBrowser.StartBrowsing();
        }

        /// <summary>
        /// No more speakers are looked for, and remote controls no longer reach this sender.
        /// </summary>
        public void Stop()
        {
            foreach (ServiceBrowser browser in mBrowsers)
            {
                browser.Dispose();
            }
            mCastBrowser.StopBrowsing();
            mSSRController.Stop();
        }

        public void Dispose()
        {
            Stop();
            MetadataProvider.MetadataDidUpdate -= OnMetadataDidUpdate;
            mSSRController.Dispose();
            foreach (Speaker speaker in AllSpeakers)
            {
                speaker.Dispose();
            }
        }

        /// <summary>
        /// Whether a speaker is connected or connecting (groups aside: their members count).
        /// </summary>
        public bool HasActiveSpeakers()
        {
            return AllSpeakers.Any(speaker => speaker.State == ConnectionState.Connected || speaker.State == ConnectionState.Connecting);
        }

        public void DisconnectAll()
        {
            ForEach(speaker => speaker.Disconnect());
            DisconnectGroups();
        }

        /// <summary>
        /// Raises the volume of the connected speakers by a step.
        /// </summary>
        public void RaiseVolume()
        {
            ChangeVolume(kVolumeStep);
        }

        public void LowerVolume()
        {
            ChangeVolume(-kVolumeStep);
        }

        /// <summary>
        /// 16-bit stereo samples from the source with that process id, for every speaker: cut into
        /// blocks of 352 frames with running RTP timestamps and sequence numbers (what is left over
        /// waits for the next call). Audio of another source, or after a pause, starts a new
        /// timeline: the control connection re-anchors its syncs and the speakers drop what they
        /// hold.
        /// </summary>
        public void ProcessAudio(int sourcePid, short[] data)
        {
            lock (mAudioLock)
            {
                DateTime now = DateTime.UtcNow;
                if (sourcePid != mLastPid || now - mLastAudio > kTimelineGap)
                {
                    ControlConnection.SharedListener().Reset();
                    if (mLastPid != null)
                    {
                        ForEach(speaker => speaker.Flush());
                    }
                    mBlockCount = 0;
                }
                mLastPid = sourcePid;
                mLastAudio = now;

                for (int i = 0; i < data.Length; )
                {
                    int count = Math.Min(kSamplesPerBlock - mBlockCount, data.Length - i);
                    Array.Copy(data, i, mBlock, mBlockCount, count);
                    mBlockCount += count;
                    i += count;
                    if (mBlockCount == kSamplesPerBlock)
                    {
                        SendBlock();
                        mBlockCount = 0;
                    }
                }
            }
        }

        /// <summary>
        /// The block to every speaker with one packet list (which the first connected remote speaker
        /// fills), kept by the control connection for resends, then the sync that may be due.
        /// </summary>
        void SendBlock()
        {
            var packets = new List<RtpPacket>();
            var block = (short[])mBlock.Clone();
            foreach (Speaker speaker in AllSpeakers)
            {
                speaker.ProcessAudio(block, packets, mTimestamp, mSeqNum);
            }
            mTimestamp += kFramesPerBlock;
            mSeqNum++;
            ControlConnection.SharedListener().AddPacketList(packets, mTimestamp);
            ControlConnection.SharedListener().SendSyncIfNecessary();
        }

        public void ForEach(Action<Speaker> action)
        {
            foreach (Speaker speaker in AllSpeakers)
            {
                action(speaker);
            }
        }

        /// <summary>
        /// In name order.
        /// </summary>
        public void SortedForEach(Action<Speaker> action)
        {
            Speaker[] speakers = AllSpeakers.ToArray();
            Array.Sort(speakers);
            foreach (Speaker speaker in speakers)
            {
                action(speaker);
            }
        }

        /// <summary>
        /// A speaker (not a group) with that Identifier, or null.
        /// </summary>
        public Speaker SpeakerWithIdentifier(string identifier)
        {
            return AllSpeakers.FirstOrDefault(speaker => speaker.Identifier == identifier);
        }

        /// <summary>
        /// By Identifier, the groups too: what a remote control names by its long identifier.
        /// </summary>
        public Speaker RemoteSpeakerForLongName(string longName)
        {
            return CombinedSpeakers.FirstOrDefault(speaker => speaker.Identifier == longName);
        }

        /// <summary>
        /// By MacAddress.
        /// </summary>
        public Speaker RemoteSpeakerForNetworkID(string networkID)
        {
            return AllSpeakers.FirstOrDefault(speaker => speaker is RemoteSpeaker && speaker.MacAddress == networkID);
        }

        #region Speakers found and lost

        void Browse(ServiceBrowser browser, string regType)
        {
            browser.ServiceAdded += OnServiceAdded;
            browser.ServiceRemoved += OnServiceRemoved;
            browser.Browse(AddressProtocol.Any, regType, kLocalDomain);
        }

        void OnServiceAdded(object sender, ServiceBrowseEventArgs e)
        {
            e.Service.Resolved += OnServiceResolved;
            e.Service.Resolve();
        }

        /// <summary>
        /// A speaker for the service, told this sender's identifiers and its pairing.
        /// </summary>
        void OnServiceResolved(object sender, ServiceResolvedEventArgs e)
        {
            e.Service.Resolved -= OnServiceResolved;
            var speaker = new RemoteSpeaker(e.Service);
            speaker.DACPID = DACPID;
            speaker.ClientInstanceIdentifier = mSSRController.SSRInstanceID;
            Dictionary<string, object> tokens;
            if (mPairVerifyTokens.TryGetValue(speaker.Identifier, out tokens))
            {
                speaker.PairVerifyTokens = tokens;
            }
            speaker.SpeakerAuthenticated += OnSpeakerAuthenticated;
            SetMetadata(new[] { speaker });
            AddSpeaker(speaker, e.Service.FullName);
        }

        /// <summary>
        /// The service's speaker goes (disconnected, if it was).
        /// </summary>
        void OnServiceRemoved(object sender, ServiceBrowseEventArgs e)
        {
            RemoveSpeaker(e.Service.FullName);
        }

        /// <summary>
        /// A speaker for each cast device found, and those of the devices lost go.
        /// </summary>
        void OnCastDevicesChanged(object sender, PropertyChangedEventArgs e)
        {
            CCDevice[] devices;
            lock (mCastBrowser.Devices)
            {
                devices = mCastBrowser.Devices.ToArray();
            }
            CCDevice[] found;
            string[] lost;
            lock (mSpeakers)
            {
                found = devices.Where(device => !mServices.ContainsKey(device.FullName)).ToArray();
                lost = mServices.Where(known => known.Value is ChromecastSpeaker && devices.All(device => device.FullName != known.Key)).Select(known => known.Key).ToArray();
            }
            foreach (CCDevice device in found)
            {
                var speaker = new ChromecastSpeaker(device, mBufferMs);
                SetMetadata(new[] { speaker });
                AddSpeaker(speaker, device.FullName);
            }
            Array.ForEach(lost, RemoveSpeaker);
        }

        void RemoveSpeaker(string serviceName)
        {
            Speaker speaker;
            lock (mSpeakers)
            {
                if (!mServices.TryGetValue(serviceName, out speaker))
                {
                    return;
                }
                mServices.Remove(serviceName);
                mSpeakers.Remove(speaker);
            }
            speaker.Disconnect();
            CheckActiveSpeakers();
            GroupsSpeakerGoingOffline(speaker);
            Raise(DidRemoveSpeaker, speaker);
        }

        /// <summary>
        /// Adds the speaker (that of the named service), unless one with its Identifier is there.
        /// </summary>
        void AddSpeaker(Speaker speaker, string serviceName)
        {
            lock (mSpeakers)
            {
                if (mSpeakers.Any(known => known.Identifier == speaker.Identifier))
                {
                    return;
                }
                if (serviceName != null)
                {
                    mServices[serviceName] = speaker;
                }
                mSpeakers.Add(speaker);
            }
            speaker.SpeakerStateDidChange += OnSpeakerStateDidChange;
            GroupsSpeakerCameOnline(speaker);
            Raise(DidAddSpeaker, speaker);
        }

        void Raise(EventHandler<SpeakerCabinetEventArgs> handler, Speaker speaker)
        {
            if (handler != null)
            {
                handler(this, new SpeakerCabinetEventArgs(speaker));
            }
        }

        void OnSpeakerAuthenticated(object sender, SpeakerAuthenticatedEventArgs e)
        {
            var handler = SpeakerAuthenticated;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        void OnSpeakerStateDidChange(object sender, ConnectionStateDidChangeEventArgs e)
        {
            CheckActiveSpeakers();
        }

        /// <summary>
        /// ActiveSpeakersChanged when HasActiveSpeakers changes.
        /// </summary>
        void CheckActiveSpeakers()
        {
            lock (mActiveLock)
            {
                bool active = HasActiveSpeakers();
                if (active == mHadActiveSpeakers)
                {
                    return;
                }
                mHadActiveSpeakers = active;
                var handler = ActiveSpeakersChanged;
                if (handler != null)
                {
                    handler(this, active);
                }
            }
        }

        void ChangeVolume(float step)
        {
            ForEach(speaker =>
            {
                if (speaker.State == ConnectionState.Connected)
                {
                    speaker.Volume = Math.Max(0.0f, Math.Min(1.0f, speaker.Volume + step));
                }
            });
        }

        void OnMetadataDidUpdate(object sender, EventArgs e)
        {
            SetMetadata(AllSpeakers);
        }

        /// <summary>
        /// The track playing and its artwork (none when the provider has none), read once, to the
        /// speakers.
        /// </summary>
        void SetMetadata(IEnumerable<Speaker> speakers)
        {
            byte[] art = MetadataProvider.AlbumArt;
            art = art != null && art.Length > 0 ? art : null;
            string title = MetadataProvider.Title, artist = MetadataProvider.Artist, album = MetadataProvider.Album;
            foreach (Speaker speaker in speakers)
            {
                speaker.SetMetadata(title, artist, album, art);
            }
        }

        #region Groups

        public void AddSpeakerGroup(SpeakerGroup group)
        {
            SpeakerGroups.Add(group);
            foreach (Speaker speaker in AllSpeakers)
            {
                group.SpeakerCameOnline(speaker);
            }
            Raise(DidAddSpeaker, group);
        }

        public void RemoveSpeakerGroup(SpeakerGroup group)
        {
            SpeakerGroups.Remove(group);
            Raise(DidRemoveSpeaker, group);
        }

        void AnnounceGroups()
        {
            foreach (SpeakerGroup group in SpeakerGroups.ToArray())
            {
                Raise(DidAddSpeaker, group);
            }
        }

        void GroupsSpeakerCameOnline(Speaker speaker)
        {
            foreach (SpeakerGroup group in SpeakerGroups.ToArray())
            {
                group.SpeakerCameOnline(speaker);
            }
        }

        void GroupsSpeakerGoingOffline(Speaker speaker)
        {
            foreach (SpeakerGroup group in SpeakerGroups.ToArray())
            {
                group.SpeakerGoingOffline(speaker);
            }
        }

        /// <summary>
        /// Groups left connected (their members are disconnected) are disconnected.
        /// </summary>
        void DisconnectGroups()
        {
            foreach (SpeakerGroup group in SpeakerGroups.ToArray())
            {
                if (group.State != ConnectionState.Disconnected)
                {
                    group.Disconnect();
                }
            }
        }

        #endregion
    }
}
