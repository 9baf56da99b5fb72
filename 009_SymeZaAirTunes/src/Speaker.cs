using System;
using System.Collections.Generic;
using System.Windows.Media;
using SymeZa.AirTunes.Net;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// Base of every audio destination: a remote speaker, the local one, or a group of them. Speakers
    /// sort by name. Its events are raised on the thread that changes the speaker.
    /// </summary>
    public abstract class Speaker : IComparable, IDisposable
    {
        protected ConnectionState mState;

        public event EventHandler<ConnectionStateDidChangeEventArgs> SpeakerStateDidChange;
        public event EventHandler<SpeakerVolumeDidChangeEventArgs> SpeakerVolumeChanged;
        public event EventHandler<SpeakerRequestsPasswordEventArgs> SpeakerRequestsPassword;
        public event EventHandler<SpeakerDidReceiveErrorEventArgs> SpeakerDidReceiveError;

        public abstract string Identifier { get; set; }
        public abstract string MacAddress { get; }
        public abstract AudioDestinationType SpeakerType { get; }
        public abstract SpeakerAuthorizationType AuthorizationType { get; }
        public abstract SpeakerOutputType OutputType { get; }
        public abstract string AggregateType { get; }
        public abstract float SyncAdjustment { get; set; }
        public abstract string Name { get; set; }

        /// <summary>
        /// 0 to 1.
        /// </summary>
        public abstract float Volume { get; set; }

        public virtual ConnectionState State
        {
            get { return mState; }
        }

        /// <summary>
        /// An ImageSource, typed object and not virtual: Mono, which has no WPF, can load no class
        /// derived from one whose virtual members are WPF-typed, nor reflect over a WPF-typed member
        /// (as Json.NET does when the sender saves its speaker groups). Speakers give their icon
        /// through IconImage.
        /// </summary>
        public object Icon
        {
            get { return IconImage; }
        }

        /// <summary>
        /// An ImageSource: the local and Bluetooth icons by type; any other speaker's icon follows
        /// its name (an "iPhone ..." gets the iOS one), locked when it asks for a password.
        /// </summary>
        protected virtual object IconImage
        {
            get
            {
                switch (SpeakerType)
                {
                    case AudioDestinationType.Local:
                        return SpeakerIconManager.Instance.LocalSpeakerIcon;
                    case AudioDestinationType.Bluetooth:
                        return SpeakerIconManager.Instance.BluetoothSpeakerIcon;
                    default:
                        return SpeakerIconManager.Instance.MachineImageFromName(Name, AuthorizationType == SpeakerAuthorizationType.Password);
                }
            }
        }

        public abstract void Connect(bool isRemote);
        public abstract void Connect(string password, bool isRemote);
        public abstract void BypassConnect();
        public abstract void Disconnect();
        public abstract void DisconnectNow();
        public abstract void ResetAudioPlayer(Guid deviceID);
        public abstract void Flush();
        internal abstract void ProcessAudio(short[] data, IList<RtpPacket> packetList, ulong timestamp, UInt16 seqNum);

        /// <summary>
        /// The track playing and its artwork (null for none), for speakers that show them; the
        /// others ignore it.
        /// </summary>
        public virtual void SetMetadata(string title, string artist, string album, byte[] artwork)
        {
        }

        public virtual void SetState(ConnectionState state)
        {
            mState = state;
            OnSpeakerStateDidChange();
        }

        protected void OnSpeakerStateDidChange()
        {
            var handler = SpeakerStateDidChange;
            if (handler != null)
            {
                handler(this, new ConnectionStateDidChangeEventArgs(State));
            }
        }

        protected void OnSpeakerVolumeChanged()
        {
            var handler = SpeakerVolumeChanged;
            if (handler != null)
            {
                handler(this, new SpeakerVolumeDidChangeEventArgs());
            }
        }

        /// <summary>
        /// Asks the handlers, synchronously, for a password; triedPassword is the one just refused
        /// (null if none). Returns what they set, null for cancel or when nobody listens.
        /// </summary>
        protected string OnSpeakerRequestsPassword(string triedPassword, bool forcePrompt)
        {
            var handler = SpeakerRequestsPassword;
            if (handler == null)
            {
                return null;
            }

            var e = new SpeakerRequestsPasswordEventArgs(triedPassword, forcePrompt);
            handler(this, e);
            return e.Password;
        }

        protected void OnSpeakerDidReceiveError(Exception exception, bool isRemote)
        {
            var handler = SpeakerDidReceiveError;
            if (handler != null)
            {
                handler(this, new SpeakerDidReceiveErrorEventArgs(exception, isRemote));
            }
        }

        public int CompareTo(object obj)
        {
            return string.Compare(Name, ((Speaker)obj).Name, StringComparison.CurrentCulture);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
