using System;
using System.Collections.Generic;
using System.Threading;
using SymeZa.AirTunes.Net;
using SymeZa.Cytokine;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// A cast device, as the cabinet's CCBrowser found it: Connect launches the receiver app on it
    /// (on a thread of its own) and the cabinet's audio streams to it through the device's audio
    /// socket server. Its events are raised on that thread, on the audio socket's or the caller's.
    /// </summary>
    public class ChromecastSpeaker : Speaker
    {
        const string kCouldNotConnect = "Could Not Connect To Chromecast";

        readonly CCDevice mDevice;
        readonly object mLock = new object();
        string mIdentifier;
        string mName;
        string mTitle;
        string mArtist;
        string mAlbum;
        byte[] mArtwork;

        /// <summary>
        /// The receiver holds predelayMs of audio before it plays.
        /// </summary>
        public ChromecastSpeaker(CCDevice device, int predelayMs)
        {
            mDevice = device;
            mDevice.Predelay = predelayMs;
            mDevice.Disconnected += OnDeviceDisconnected;
            mDevice.ReceivedError += OnDeviceReceivedError;
            mIdentifier = device.FullName;
            mName = device.Name;
        }

        public override string Identifier
        {
            get { return mIdentifier; }
            set { mIdentifier = value; }
        }

        /// <summary>
        /// The device's own identifier.
        /// </summary>
        public override string MacAddress
        {
            get { return mDevice.DeviceID ?? ""; }
        }

        public override AudioDestinationType SpeakerType
        {
            get { return AudioDestinationType.Chromecast; }
        }

        public override SpeakerAuthorizationType AuthorizationType
        {
            get { return SpeakerAuthorizationType.None; }
        }

        public override SpeakerOutputType OutputType
        {
            get { return SpeakerOutputType.Unknown; }
        }

        /// <summary>
        /// The device's model.
        /// </summary>
        public override string AggregateType
        {
            get { return mDevice.Model; }
        }

        /// <summary>
        /// The receiver's latency offset.
        /// </summary>
        public override float SyncAdjustment
        {
            get { return mDevice.LatencyOffset; }
            set { mDevice.LatencyOffset = value; }
        }

        public override string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        public override float Volume
        {
            get { return mDevice.Volume; }
            set
            {
                mDevice.Volume = value;
                OnSpeakerVolumeChanged();
            }
        }

        protected override object IconImage
        {
            get { return SpeakerIconManager.Instance.MachineImageFromName("Chromecast", false); }
        }

        public override void Connect(bool isRemote)
        {
            lock (mLock)
            {
                if (mState != ConnectionState.Disconnected)
                {
                    return;
                }
                mState = ConnectionState.Connecting;
            }
            OnSpeakerStateDidChange();

            var thread = new Thread(() => RunConnect(isRemote));
            thread.IsBackground = true;
            thread.Name = "ChromecastSpeaker " + mName;
            thread.Start();
        }

        /// <summary>
        /// A cast device asks for no password.
        /// </summary>
        public override void Connect(string password, bool isRemote)
        {
            Connect(isRemote);
        }

        /// <summary>
        /// Bypassing is the local speaker's.
        /// </summary>
        public override void BypassConnect()
        {
        }

        public override void Disconnect()
        {
            DisconnectNow();
        }

        public override void DisconnectNow()
        {
            mDevice.Disconnect();
            if (mState != ConnectionState.Disconnected)
            {
                SetState(ConnectionState.Disconnected);
            }
        }

        /// <summary>
        /// The output device is the local speaker's.
        /// </summary>
        public override void ResetAudioPlayer(Guid deviceID)
        {
        }

        /// <summary>
        /// The receiver plays what it was sent by its timestamps: there is nothing to drop.
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// The track playing and its artwork (null for none); kept for the connections to come.
        /// </summary>
        public override void SetMetadata(string title, string artist, string album, byte[] artwork)
        {
            mTitle = title;
            mArtist = artist;
            mAlbum = album;
            mArtwork = artwork;
            mDevice.UpdateMetadata(mArtwork, mAlbum, mArtist, mTitle);
        }

        /// <summary>
        /// The block (16-bit stereo, 44.1 kHz) to the device while connected.
        /// </summary>
        internal override void ProcessAudio(short[] data, IList<RtpPacket> packetList, ulong timestamp, UInt16 seqNum)
        {
            if (mState == ConnectionState.Connected)
            {
                mDevice.ProcessAudio(data, timestamp, seqNum);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisconnectNow();
            }
            base.Dispose(disposing);
        }

        void RunConnect(bool isRemote)
        {
            try
            {
                mDevice.Connect();
            }
            catch (Exception ex)
            {
                Logger.Write("The cast device {0} can't play: {1}", mName, ex);
                SetState(ConnectionState.Disconnected);
                OnSpeakerDidReceiveError(new SpeakerException(this, kCouldNotConnect, ex.Message), isRemote);
                return;
            }
            SetState(ConnectionState.Connected);
            mDevice.UpdateMetadata(mArtwork, mAlbum, mArtist, mTitle);
        }

        /// <summary>
        /// The receiver closed the audio socket: the rest is released off the socket's thread.
        /// </summary>
        void OnDeviceDisconnected(object sender, EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(state => DisconnectNow());
        }

        /// <summary>
        /// An error of the audio socket; those while connecting fail Connect, which reports them.
        /// </summary>
        void OnDeviceReceivedError(object sender, Exception ex)
        {
            if (mState != ConnectionState.Connecting)
            {
                OnSpeakerDidReceiveError(new SpeakerException(this, kCouldNotConnect, ex.Message), false);
            }
        }
    }
}
