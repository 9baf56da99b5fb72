using System;
using System.Collections.Generic;
using SymeZa.AirTunes.Net;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// This computer's own output, played in step with the remote speakers: the blocks the cabinet
    /// hands it go to a player on the output device, timed by the syncs of the shared control
    /// connection, which tell which audio timestamp is to be heard when.
    /// </summary>
    public class LocalSpeaker : Speaker
    {
        /// <summary>
        /// Its Identifier, which is also its long identifier for remote controls.
        /// </summary>
        internal const string kIdentifier = "com.symeza.airfoil.LocalSpeaker";

        const double kTimestampsPerSecond = 44100.0;

        readonly object mLock = new object();
        readonly int mBufferMs;
        Guid mDeviceID;
        ISyncedAudioPlayer mPlayer;
        string mIdentifier = kIdentifier;
        string mName = "Computer";
        float mVolume = 1.0f;

        /// <summary>
        /// Plays on the output device with that DirectSound Guid (Guid.Empty: the default one), the
        /// device's buffer kept bufferMs ahead of what it plays.
        /// </summary>
        public LocalSpeaker(Guid deviceID, int bufferMs)
        {
            mDeviceID = deviceID;
            mBufferMs = bufferMs;
        }

        public override string Identifier
        {
            get { return mIdentifier; }
            set { mIdentifier = value; }
        }

        public override string MacAddress
        {
            get { return ""; }
        }

        public override AudioDestinationType SpeakerType
        {
            get { return AudioDestinationType.Local; }
        }

        public override SpeakerAuthorizationType AuthorizationType
        {
            get { return SpeakerAuthorizationType.None; }
        }

        public override SpeakerOutputType OutputType
        {
            get { return SpeakerOutputType.Unknown; }
        }

        public override string AggregateType
        {
            get { return "local"; }
        }

        /// <summary>
        /// Seconds by which this speaker's audio is played earlier than the others'.
        /// </summary>
        public override float SyncAdjustment { get; set; }

        public override string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        public override float Volume
        {
            get { return mVolume; }
            set
            {
                lock (mLock)
                {
                    mVolume = value;
                    if (mPlayer != null)
                    {
                        mPlayer.PlaybackVolume = value;
                    }
                }
                OnSpeakerVolumeChanged();
            }
        }

        /// <summary>
        /// Starts playing what the cabinet hands on (the state is Connected at once), unless it
        /// plays; a device that can't be opened is reported.
        /// </summary>
        public override void Connect(bool isRemote)
        {
            Exception error = null;
            lock (mLock)
            {
                if (mState == ConnectionState.Connected)
                {
                    return;
                }
                try
                {
                    OpenPlayer();
                    mState = ConnectionState.Connected;
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }
            if (error != null)
            {
                Logger.Write("The output device {0} can't play: {1}", mDeviceID, error);
                OnSpeakerDidReceiveError(new SpeakerException(this, "Could Not Play On This Computer", error.Message), isRemote);
                return;
            }
            OnSpeakerStateDidChange();
        }

        /// <summary>
        /// This computer asks for no password.
        /// </summary>
        public override void Connect(string password, bool isRemote)
        {
            Connect(isRemote);
        }

        /// <summary>
        /// Transmitting, but not played here (the source is this computer's own output).
        /// </summary>
        public override void BypassConnect()
        {
            ClosePlayer();
            SetState(ConnectionState.BypassConnected);
        }

        public override void Disconnect()
        {
            DisconnectNow();
        }

        public override void DisconnectNow()
        {
            ClosePlayer();
            if (mState != ConnectionState.Disconnected)
            {
                SetState(ConnectionState.Disconnected);
            }
        }

        /// <summary>
        /// From now on plays on that device, with a new player if it plays.
        /// </summary>
        public override void ResetAudioPlayer(Guid deviceID)
        {
            lock (mLock)
            {
                mDeviceID = deviceID;
                if (mPlayer != null)
                {
                    ClosePlayer();
                    OpenPlayer();
                }
            }
        }

        /// <summary>
        /// From now on plays on that device; the player, if it plays, moves to it.
        /// </summary>
        public void ChangePlaybackDevice(Guid deviceID)
        {
            lock (mLock)
            {
                mDeviceID = deviceID;
                if (mPlayer != null)
                {
                    mPlayer.ChangePlaybackDevice(IntPtr.Zero, deviceID);
                }
            }
        }

        public override void Flush()
        {
            ISyncedAudioPlayer player = mPlayer;
            if (player != null)
            {
                player.Flush();
            }
        }

        /// <summary>
        /// The block's audio, from timestamp on, to the player (which plays it when its time comes).
        /// </summary>
        internal override void ProcessAudio(short[] data, IList<RtpPacket> packetList, ulong timestamp, UInt16 seqNum)
        {
            ISyncedAudioPlayer player = mPlayer;
            if (player != null)
            {
                player.Play(BufferConversion.Int16ArrayToByteArray(data), timestamp / kTimestampsPerSecond);
            }
        }

        /// <summary>
        /// The audio timestamp that is to be playing at the given RTP time: the player's timestamps
        /// (in seconds) are heard that much later on its clock, less the sync adjustment.
        /// </summary>
        internal void SetNowPlayingTimestamp(ulong timestamp, TimeSpan rtpTime)
        {
            ISyncedAudioPlayer player = mPlayer;
            if (player != null)
            {
                player.TimeAdjustment = rtpTime.TotalSeconds - timestamp / kTimestampsPerSecond - SyncAdjustment;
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

        void OpenPlayer()
        {
            var player = new DirectSoundPlayer(mDeviceID, mBufferMs);
            player.PlaybackVolume = mVolume;
            player.Start();
            mPlayer = player;
            ControlConnection.SharedListener().AddLocal(this);
        }

        void ClosePlayer()
        {
            lock (mLock)
            {
                if (mPlayer != null)
                {
                    ControlConnection.SharedListener().RemoveLocal(this);
                    mPlayer.Stop();
                    mPlayer = null;
                }
            }
        }
    }
}
