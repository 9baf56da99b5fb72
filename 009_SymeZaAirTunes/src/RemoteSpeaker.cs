using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Mono.Zeroconf;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using SymeZa.AirTunes.Net;
using SymeZa.AirTunes.Statistics;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// A speaker on the network, as a Zeroconf browse found and resolved it, reached through its
    /// AirTunes (RTSP) session, which runs on a thread of its own, and fed RTP audio packets. Its
    /// events are raised on the thread that changes it: the session's, a pool thread's for the
    /// requests sent, in order, once the session is up, or the caller's.
    /// </summary>
    public class RemoteSpeaker : Speaker
    {
        const int kFramesPerPacket = 352;
        const int kSamplesPerPacket = kFramesPerPacket * 2;
        const int kRtpHeaderSize = 12;
        const byte kAudioPayloadType = 0x60;
        const string kUserAgent = "SymeZa.AirTunes/1.0";
        const string kDigestUser = "SymeZa";
        const string kCouldNotConnect = "Could Not Connect To Remote Speaker";

        static readonly RandomNumberGenerator sRandom = RandomNumberGenerator.Create();
        static readonly ALACWrapper sEncoder = new ALACWrapper();

        // One AES key for every speaker, as the encrypted form of a packet is made once for all.
        static readonly byte[] sAESKey = RandomBytes(16);
        static readonly byte[] sAESIV = RandomBytes(16);

        readonly IPHostEntry mHostEntry;
        readonly ushort mPort;
        readonly Dictionary<string, string> mTxt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly RemoteSpeakerPersonality mPersonality = new RemoteSpeakerPersonality();
        readonly object mSessionLock = new object();
        readonly Queue<KeyValuePair<SyncCloseSignaler, Func<Request>>> mLaterRequests = new Queue<KeyValuePair<SyncCloseSignaler, Func<Request>>>();
        bool mSendingLater;
        string mIdentifier;
        string mMacAddress;
        string mName;
        float mVolume = 1.0f;
        SpeakerAuthorizationType mAuthorizationType;

        SyncCloseSignaler mCloseSignaler = SyncCloseSignaler.NewSignaler();
        TcpClient mClient;
        Reader mReader;
        IPAddress mAddress;
        IPAddress mLocalAddress;
        uint mSessionID;
        string mURI;
        string mSession;
        int mCSeq;
        string mPassword;
        string mRefusedPassword;
        Response mAuthChallenge;
        RtpConnectionInitialState mInitialState;
        AudioConnection mAudioConnection;
        IPEndPoint mControlEndPoint;

        ushort mNextSeqNum;
        uint mNextTimestamp;
        string mTitle;
        string mArtist;
        string mAlbum;
        byte[] mArtwork;

        /// <summary>
        /// The speaker of a resolved service: its name ("MAC@name" gives the MAC address and the
        /// name), host, port and TXT record (password, encryptions "et", codecs "cn").
        /// </summary>
        public RemoteSpeaker(IResolvableService service)
        {
            mHostEntry = service.HostEntry;
            mPort = service.UPort;
            for (int i = 0; service.TxtRecord != null && i < service.TxtRecord.Count; i++)
            {
                TxtRecordItem item = service.TxtRecord.GetItemAt(i);
                mTxt[item.Key] = item.ValueString;
            }

            mIdentifier = service.Name;
            int at = service.Name.IndexOf('@');
            mMacAddress = at > 0 ? service.Name.Substring(0, at) : service.Name;
            mName = service.Name.Substring(at + 1);
            mAuthorizationType = TxtValue("pw") == "true" ? SpeakerAuthorizationType.Password : SpeakerAuthorizationType.None;
        }

        /// <summary>
        /// A PIN pairing gave the tokens to keep for this speaker (its Identifier).
        /// </summary>
        public event EventHandler<SpeakerAuthenticatedEventArgs> SpeakerAuthenticated;

        /// <summary>
        /// The remote-control server's instance ID (a GUID), sent as CLIENT-INSTANCE-IDENTIFIER.
        /// </summary>
        public string ClientInstanceIdentifier { get; set; }

        /// <summary>
        /// This sender's DACP ID, sent as DACP-ID; also the user of a PIN pairing.
        /// </summary>
        public string DACPID { get; set; }

        /// <summary>
        /// The pair-verify tokens kept for this speaker (server-ltpk, client-ltpk, client-ltsk),
        /// null until it is paired; a PIN pairing sets them.
        /// </summary>
        public Dictionary<string, object> PairVerifyTokens { get; set; }

        /// <summary>
        /// The public RSA key ("n", "e": base-64, big-endian) of speakers that take encrypted audio,
        /// which seals the AES key; without one the audio goes unencrypted.
        /// </summary>
        public Dictionary<string, string> RSAKey { get; set; }

        public override string Identifier
        {
            get { return mIdentifier; }
            set { mIdentifier = value; }
        }

        public override string MacAddress
        {
            get { return mMacAddress; }
        }

        /// <summary>
        /// The receivers of this suite give their version ("raver"); any other is an AirPlay speaker.
        /// </summary>
        public override AudioDestinationType SpeakerType
        {
            get { return TxtValue("raver") != null ? AudioDestinationType.Airfoil : AudioDestinationType.AirPlay; }
        }

        public override SpeakerAuthorizationType AuthorizationType
        {
            get { return mAuthorizationType; }
        }

        public override SpeakerOutputType OutputType
        {
            get { return SpeakerOutputType.Unknown; }
        }

        /// <summary>
        /// The machine model the speaker gives.
        /// </summary>
        public override string AggregateType
        {
            get { return TxtValue("am") ?? TxtValue("ramach"); }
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

        /// <summary>
        /// Sent in dB: 0 to -30, -144 for 0 (mute).
        /// </summary>
        public override float Volume
        {
            get { return mVolume; }
            set
            {
                mVolume = value;
                OnSpeakerVolumeChanged();
                SendLater(VolumeRequest);
            }
        }

        internal TimeSpan ControlConnectionExtraLatency
        {
            get { return TimeSpan.FromSeconds(SyncAdjustment); }
        }

        /// <summary>
        /// Sends again, on the audio port, a packet the speaker asked for on the control connection.
        /// </summary>
        internal void ControlConnectionResendPacket(RtpPacket packet)
        {
            AudioConnection audio = mAudioConnection;
            if (audio != null && AddForm(packet, null))
            {
                audio.SendPacket(packet);
            }
        }

        public override void Connect(bool isRemote)
        {
            Connect(null, isRemote);
        }

        /// <summary>
        /// Starts the session, unless one is up or under way; password answers the speaker's first
        /// challenge (else SpeakerRequestsPassword asks for one).
        /// </summary>
        public override void Connect(string password, bool isRemote)
        {
            SyncCloseSignaler signaler;
            lock (mSessionLock)
            {
                if (mState != ConnectionState.Disconnected)
                {
                    return;
                }
                mState = ConnectionState.Connecting;
                mCloseSignaler = signaler = SyncCloseSignaler.NewSignaler();
                mPassword = password;
            }
            OnSpeakerStateDidChange();

            var thread = new Thread(() => RunSession(signaler, isRemote));
            thread.IsBackground = true;
            thread.Name = "RemoteSpeaker " + mName;
            thread.Start();
        }

        /// <summary>
        /// Bypassing is the local speaker's: a remote one has nothing to bypass.
        /// </summary>
        public override void BypassConnect()
        {
        }

        public override void Disconnect()
        {
            EndSession(false);
        }

        public override void DisconnectNow()
        {
            EndSession(true);
        }

        /// <summary>
        /// The output device is the local speaker's.
        /// </summary>
        public override void ResetAudioPlayer(Guid deviceID)
        {
        }

        public override void Flush()
        {
            SendLater(() => SessionRequest("FLUSH", true));
        }

        /// <summary>
        /// The track playing (DAAP) and its artwork (JPEG or PNG, null for none); kept for the
        /// sessions to come.
        /// </summary>
        public override void SetMetadata(string title, string artist, string album, byte[] artwork)
        {
            mTitle = title;
            mArtist = artist;
            mAlbum = album;
            mArtwork = artwork;
            SendMetadata();
        }

        /// <summary>
        /// Sends data, whole blocks of 352 stereo frames (the last one padded with silence), from
        /// timestamp and seqNum on, one packet each. The first speaker handed a block's (empty)
        /// packet list fills it with the ALAC packets (the cabinet keeps them for resends); each
        /// adds the form it sends.
        /// </summary>
        internal override void ProcessAudio(short[] data, IList<RtpPacket> packetList, ulong timestamp, UInt16 seqNum)
        {
            int count = (data.Length + kSamplesPerPacket - 1) / kSamplesPerPacket;
            mNextSeqNum = (ushort)(seqNum + count);
            mNextTimestamp = (uint)(timestamp + (ulong)(count * kFramesPerPacket));

            AudioConnection audio = mAudioConnection;
            if (mState != ConnectionState.Connected || audio == null)
            {
                return;
            }

            lock (packetList)
            {
                if (packetList.Count == 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        packetList.Add(BuildPacket(Block(data, i), timestamp + (ulong)(i * kFramesPerPacket), (ushort)(seqNum + i)));
                    }
                }
                for (int i = 0; i < packetList.Count; i++)
                {
                    AddForm(packetList[i], Block(data, i));
                }
            }
            audio.SendPacketList(packetList);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisconnectNow();
            }
            base.Dispose(disposing);
        }

        #region The session

        /// <summary>
        /// OPTIONS, ANNOUNCE, SETUP and RECORD, then the state is Connected. A failure is reported
        /// (a cancelled password prompt is not) and ends the session, unless it is being ended.
        /// </summary>
        void RunSession(SyncCloseSignaler signaler, bool isRemote)
        {
            try
            {
                ChoosePersonality();
                ConnectSocket(signaler);
                Exchange(signaler, new Request("OPTIONS", "*"));

                Request announce = new Request("ANNOUNCE", mURI);
                announce.SetBody(Sdp(), "application/sdp");
                Exchange(signaler, announce);

                Request setup = new Request("SETUP", mURI);
                setup.SetHeaderValue("Transport", string.Format(CultureInfo.InvariantCulture,
                    "RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port={0};timing_port={1}",
                    ControlConnection.SharedListener().Port, TimingListener.SharedListener().Port));
                ReadSetup(Exchange(signaler, setup));
                // Before RECORD, so that a receiver has them when the connection is ready: it matches the
                // connection to this sender's remote control by them. A speaker that refuses them still plays.
                if (DACPID != null || ClientInstanceIdentifier != null)
                {
                    SendRequest(signaler, IdentifiersRequest());
                }

                Request record = SessionRequest("RECORD", true);
                record.SetHeaderValue("Range", "npt=0-");
                Exchange(signaler, record);

                lock (mSessionLock)
                {
                    if (signaler.ShouldClose)
                    {
                        return;
                    }
                    mAudioConnection = new AudioConnection(new IPEndPoint(mAddress, mInitialState.ServerPort), mPersonality);
                    StatisticsManager.SharedManager().AddSource(mAudioConnection, this);
                    mControlEndPoint = new IPEndPoint(mAddress, mInitialState.ControlPort);
                    ControlConnection.SharedListener().AddAddress(mControlEndPoint, this);
                    mState = ConnectionState.Connected;
                }
                OnSpeakerStateDidChange();

                SendLater(VolumeRequest);
                SendMetadata();
            }
            catch (Exception ex)
            {
                if (signaler.ShouldClose)
                {
                    return;
                }
                Logger.Write("Session with {0} failed: {1}", mName, ex);
                if (!(ex is ConnectionAbortedException))
                {
                    OnSpeakerDidReceiveError(SpeakerError(ex), isRemote);
                }
                Close(signaler, false);
            }
        }

        /// <summary>
        /// Encrypted ALAC where the speaker takes it and its key is known, else unencrypted ALAC,
        /// else L16; the default for a TXT record that names none is unencrypted ALAC.
        /// </summary>
        void ChoosePersonality()
        {
            string[] encryptions = (TxtValue("et") ?? "0").Split(',');
            string[] codecs = (TxtValue("cn") ?? "1").Split(',');
            if (RSAKey != null && Array.IndexOf(encryptions, "1") >= 0)
            {
                mPersonality.AudioFormat = RemoteSpeakerPersonality.AudioFormatPersonalityValue.EncryptedALACAudioFormat;
            }
            else if (Array.IndexOf(encryptions, "0") >= 0 && Array.IndexOf(codecs, "1") >= 0)
            {
                mPersonality.AudioFormat = RemoteSpeakerPersonality.AudioFormatPersonalityValue.ALACAudioFormat;
            }
            else if (Array.IndexOf(encryptions, "0") >= 0 && Array.IndexOf(codecs, "0") >= 0)
            {
                mPersonality.AudioFormat = RemoteSpeakerPersonality.AudioFormatPersonalityValue.L16AudioFormat;
            }
            else
            {
                throw new UnsupportedAudioFormatException(this);
            }
        }

        /// <summary>
        /// The first of the speaker's addresses that takes the connection.
        /// </summary>
        void ConnectSocket(SyncCloseSignaler signaler)
        {
            SocketException failure = null;
            foreach (IPAddress address in NetworkAddress.SortedAddressFromHostEntry(mHostEntry))
            {
                var client = new TcpClient(address.AddressFamily);
                try
                {
                    IAsyncResult ar = client.BeginConnect(address, mPort, SyncCloseSignaler.NothingAsyncCb, null);
                    signaler.WaitOnAsyncResult(ar);
                    client.EndConnect(ar);
                    lock (mSessionLock)
                    {
                        if (signaler.ShouldClose)
                        {
                            throw new SyncClosedException();
                        }
                        mClient = client;
                        mReader = new Reader(client.GetStream(), signaler);
                        mAddress = address;
                        mLocalAddress = ((IPEndPoint)client.Client.LocalEndPoint).Address;
                        mSessionID = BitConverter.ToUInt32(RandomBytes(4), 0);
                        mURI = string.Format(CultureInfo.InvariantCulture, "rtsp://{0}/{1}", UriAddress(mLocalAddress), mSessionID);
                        mCSeq = 0;
                    }
                    StatisticsManager.SharedManager().AddSource(address, this);
                    return;
                }
                catch (SocketException ex)
                {
                    failure = ex;
                }
                finally
                {
                    if (mClient != client)
                    {
                        client.Close();
                    }
                }
            }
            throw new SpeakerException(this, kCouldNotConnect, failure != null ? failure.Message : "The speaker has no address.");
        }

        /// <summary>
        /// Sends a request of the session until it is taken: a password challenge (401) and a
        /// pairing request (470) are answered once, and the request sent again.
        /// </summary>
        Response Exchange(SyncCloseSignaler signaler, Request request)
        {
            bool paired = false;
            while (true)
            {
                Response response = SendRequest(signaler, request);
                switch (response.StatusCode)
                {
                    case 200:
                        return response;
                    case 401:
                        Authorize(request, response);
                        break;
                    case 453:
                        throw new RtspAlreadyInUseException(request, response);
                    case 470:
                        if (paired)
                        {
                            throw new RtspException(request, response);
                        }
                        Pair(signaler);
                        paired = true;
                        break;
                    default:
                        throw new RtspException(request, response);
                }
            }
        }

        /// <summary>
        /// From now on every request answers the challenge with the password Connect was given, or
        /// one SpeakerRequestsPassword gives (told the one last refused); none cancels, and a
        /// second challenge means it was refused.
        /// </summary>
        void Authorize(Request request, Response challenge)
        {
            mAuthorizationType = SpeakerAuthorizationType.Password;
            if (mAuthChallenge != null)
            {
                mRefusedPassword = mPassword;
                throw new RtspAuthorizationException(request, challenge);
            }
            if (mPassword == null)
            {
                mPassword = OnSpeakerRequestsPassword(mRefusedPassword, false);
            }
            if (mPassword == null)
            {
                throw new ConnectionAbortedException();
            }
            mAuthChallenge = challenge;
        }

        /// <summary>
        /// Pairs with a speaker that asks for it: without tokens for it, a PIN pairing first (the
        /// speaker shows the PIN, SpeakerRequestsPassword asks for it, SpeakerAuthenticated hands
        /// on the tokens), then pair-verify with the tokens.
        /// </summary>
        void Pair(SyncCloseSignaler signaler)
        {
            mAuthorizationType = SpeakerAuthorizationType.Pin;
            if (PairVerifyTokens == null)
            {
                Post(signaler, "/pair-pin-start", null);
                string pin = OnSpeakerRequestsPassword(null, true);
                if (pin == null)
                {
                    throw new ConnectionAbortedException();
                }

                var setup = new PairSetup(DACPID ?? mMacAddress, pin, RandomBytes(32));
                byte[] reply = Post(signaler, "/pair-setup-pin", setup.stageOneData());
                reply = Post(signaler, "/pair-setup-pin", setup.stageTwoData(reply));
                byte[] serverKey = setup.stageFourData(Post(signaler, "/pair-setup-pin", setup.stageThreeData(reply)));
                PairVerifyTokens = new Dictionary<string, object>
                {
                    { "server-ltpk", Convert.ToBase64String(serverKey) },
                    { "client-ltpk", Convert.ToBase64String(setup.ltpk) },
                    { "client-ltsk", Convert.ToBase64String(setup.ltsk) }
                };
                var handler = SpeakerAuthenticated;
                if (handler != null)
                {
                    handler(this, new SpeakerAuthenticatedEventArgs(mIdentifier, PairVerifyTokens));
                }
            }

            var verify = new PairVerify(PairVerifyTokens);
            Post(signaler, "/pair-verify", verify.stageTwoData(Post(signaler, "/pair-verify", verify.stageOneData())));
        }

        byte[] Post(SyncCloseSignaler signaler, string path, byte[] body)
        {
            Request request = new Request("POST", path);
            if (body != null)
            {
                request.SetBody(body, "application/octet-stream");
            }
            Response response = SendRequest(signaler, request);
            if (response.StatusCode != 200)
            {
                throw new RtspException(request, response);
            }
            return response.Body;
        }

        /// <summary>
        /// Sends a request and reads the reply, the one at a time, with the session's headers.
        /// </summary>
        Response SendRequest(SyncCloseSignaler signaler, Request request)
        {
            lock (mSessionLock)
            {
                if (signaler.ShouldClose || signaler != mCloseSignaler || mClient == null)
                {
                    throw new SyncClosedException();
                }
                request.SetHeaderValue("CSeq", (++mCSeq).ToString(CultureInfo.InvariantCulture));
                request.SetHeaderValue("User-Agent", kUserAgent);
                if (mSession != null)
                {
                    request.SetHeaderValue("Session", mSession);
                }
                if (mAuthChallenge != null)
                {
                    request.SetDigestAuth(mAuthChallenge, kDigestUser, mPassword, false);
                }

                byte[] data = request.Data;
                mClient.GetStream().Write(data, 0, data.Length);
                StatisticsManager.SharedManager().PostEvent(StatisticsEvent.RequestSent, "RTSP", mAddress);
                Response response = mReader.ReadResponse();
                StatisticsManager.SharedManager().PostEvent(StatisticsEvent.ReplyReceived, "RTSP", mAddress);
                return response;
            }
        }

        /// <summary>
        /// The SDP of the format chosen; with encryption, the AES key sealed with the RSA key, and
        /// the IV.
        /// </summary>
        string Sdp()
        {
            string family = mAddress.AddressFamily == AddressFamily.InterNetworkV6 ? "IP6" : "IP4";
            var sdp = new StringBuilder();
            sdp.AppendFormat(CultureInfo.InvariantCulture, "v=0\r\no=- {0} 0 IN {1} {2}\r\ns={3}\r\ni={3}\r\nc=IN {1} {4}\r\nt=0 0\r\nm=audio 0 RTP/AVP 96\r\n",
                mSessionID, family, mLocalAddress, Environment.MachineName, mAddress);
            if (mPersonality.AudioFormat == RemoteSpeakerPersonality.AudioFormatPersonalityValue.L16AudioFormat)
            {
                sdp.Append("a=rtpmap:96 L16/44100/2\r\n");
            }
            else
            {
                sdp.AppendFormat(CultureInfo.InvariantCulture, "a=rtpmap:96 AppleLossless\r\na=fmtp:96 {0} 0 16 40 10 14 2 255 0 0 44100\r\n", kFramesPerPacket);
            }
            if (mPersonality.AudioFormat == RemoteSpeakerPersonality.AudioFormatPersonalityValue.EncryptedALACAudioFormat)
            {
                var cipher = new OaepEncoding(new RsaEngine());
                cipher.Init(true, new RsaKeyParameters(false,
                    new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(RSAKey["n"])),
                    new Org.BouncyCastle.Math.BigInteger(1, Convert.FromBase64String(RSAKey["e"]))));
                byte[] sealedKey = cipher.ProcessBlock(sAESKey, 0, sAESKey.Length);
                sdp.AppendFormat("a=rsaaeskey:{0}\r\na=aesiv:{1}\r\n", Convert.ToBase64String(sealedKey).TrimEnd('='), Convert.ToBase64String(sAESIV).TrimEnd('='));
            }
            return sdp.ToString();
        }

        /// <summary>
        /// The speaker's ports (Transport) and the session's name (Session, without its timeout).
        /// </summary>
        void ReadSetup(Response response)
        {
            mSession = response.GetHeaderValue("Session");
            if (mSession != null)
            {
                mSession = mSession.Split(';')[0];
            }
            mInitialState = new RtpConnectionInitialState();
            foreach (string part in (response.GetHeaderValue("Transport") ?? "").Split(';'))
            {
                string[] pair = part.Split('=');
                ushort port;
                if (pair.Length != 2 || !UInt16.TryParse(pair[1], NumberStyles.None, CultureInfo.InvariantCulture, out port))
                {
                    continue;
                }
                if (pair[0] == "server_port")
                {
                    mInitialState.ServerPort = port;
                }
                else if (pair[0] == "control_port")
                {
                    mInitialState.ControlPort = port;
                }
                else if (pair[0] == "timing_port")
                {
                    mInitialState.TimingPort = port;
                }
            }
            if (mInitialState.ServerPort == 0 || mInitialState.ControlPort == 0)
            {
                throw new RtspProtocolException("The speaker gave no audio or control port.");
            }
        }

        /// <summary>
        /// Ends the session (a connect under way too) on this thread or another, unless it is over.
        /// </summary>
        void EndSession(bool now)
        {
            ConnectionState state = mState;
            if (state == ConnectionState.Disconnected || state == ConnectionState.Disconnecting)
            {
                return;
            }
            SyncCloseSignaler signaler = mCloseSignaler;
            SetState(ConnectionState.Disconnecting);
            if (now)
            {
                Close(signaler, state == ConnectionState.Connected);
            }
            else
            {
                var thread = new Thread(() => Close(signaler, state == ConnectionState.Connected));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// TEARDOWN (when asked: the session is up), then the sockets closed and the state
        /// Disconnected. Without TEARDOWN, what waits on the session is woken first.
        /// </summary>
        void Close(SyncCloseSignaler signaler, bool teardown)
        {
            if (!teardown)
            {
                signaler.SignalClose();
            }
            lock (mSessionLock)
            {
                if (signaler != mCloseSignaler || mState == ConnectionState.Disconnected)
                {
                    return;
                }
                if (teardown)
                {
                    try
                    {
                        SendRequest(signaler, SessionRequest("TEARDOWN", false));
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("TEARDOWN to {0} failed: {1}", mName, ex.Message);
                    }
                }
                signaler.SignalClose();
                if (mControlEndPoint != null)
                {
                    ControlConnection.SharedListener().RemoveAddress(mControlEndPoint);
                }
                if (mAudioConnection != null)
                {
                    mAudioConnection.Dispose();
                }
                if (mClient != null)
                {
                    mClient.Close();
                }
                mControlEndPoint = null;
                mAudioConnection = null;
                mClient = null;
                mSession = null;
                mAuthChallenge = null;
                mState = ConnectionState.Disconnected;
            }
            OnSpeakerStateDidChange();
        }

        /// <summary>
        /// Queues a request if the session is up; one pool thread at a time sends the queue in the
        /// order asked, each request made when it goes out, until the session is being ended. A
        /// refusal is logged; a broken session is reported and ended.
        /// </summary>
        void SendLater(Func<Request> makeRequest)
        {
            SyncCloseSignaler signaler = mCloseSignaler;
            if (mState != ConnectionState.Connected)
            {
                return;
            }
            lock (mLaterRequests)
            {
                mLaterRequests.Enqueue(new KeyValuePair<SyncCloseSignaler, Func<Request>>(signaler, makeRequest));
                if (mSendingLater)
                {
                    return;
                }
                mSendingLater = true;
            }
            ThreadPool.QueueUserWorkItem(state => SendQueued());
        }

        void SendQueued()
        {
            while (true)
            {
                KeyValuePair<SyncCloseSignaler, Func<Request>> next;
                lock (mLaterRequests)
                {
                    if (mLaterRequests.Count == 0)
                    {
                        mSendingLater = false;
                        return;
                    }
                    next = mLaterRequests.Dequeue();
                }
                SyncCloseSignaler signaler = next.Key;
                if (signaler.ShouldClose || mState != ConnectionState.Connected)
                {
                    continue;
                }
                try
                {
                    Request request = next.Value();
                    Response response = SendRequest(signaler, request);
                    if (response.StatusCode != 200)
                    {
                        Logger.Write("{0} refused {1}: {2} {3}", mName, request.Method, response.StatusCode, response.ReasonPharse);
                    }
                }
                catch (Exception ex)
                {
                    if (!signaler.ShouldClose)
                    {
                        Logger.Write("Session with {0} failed: {1}", mName, ex);
                        OnSpeakerDidReceiveError(SpeakerError(ex), false);
                        Close(signaler, false);
                    }
                }
            }
        }

        Request SessionRequest(string method, bool withPosition)
        {
            Request request = new Request(method, mURI);
            if (withPosition)
            {
                request.SetHeaderValue("RTP-Info", string.Format(CultureInfo.InvariantCulture, "seq={0};rtptime={1}", mNextSeqNum, mNextTimestamp));
            }
            return request;
        }

        Request VolumeRequest()
        {
            float volume = mVolume <= 0 ? -144.0f : (mVolume - 1.0f) * 30.0f;
            return ParametersRequest(string.Format(CultureInfo.InvariantCulture, "volume: {0:0.000000}\r\n", volume));
        }

        Request IdentifiersRequest()
        {
            string body = "";
            if (DACPID != null)
            {
                body += "DACP-ID: " + DACPID + "\r\n";
            }
            if (ClientInstanceIdentifier != null)
            {
                body += "CLIENT-INSTANCE-IDENTIFIER: " + ClientInstanceIdentifier + "\r\n";
            }
            return ParametersRequest(body);
        }

        Request ParametersRequest(string body)
        {
            Request request = new Request("SET_PARAMETER", mURI);
            request.SetBody(body, "text/parameters");
            return request;
        }

        void SendMetadata()
        {
            if (mTitle != null || mArtist != null || mAlbum != null)
            {
                SendLater(() =>
                {
                    var metadata = new Dictionary<string, string>();
                    AddMetadata(metadata, MetadataSerializer.TitleKey, mTitle);
                    AddMetadata(metadata, MetadataSerializer.ArtistKey, mArtist);
                    AddMetadata(metadata, MetadataSerializer.AlbumKey, mAlbum);
                    Request request = SessionRequest("SET_PARAMETER", false);
                    request.SetHeaderValue("RTP-Info", "rtptime=" + mNextTimestamp.ToString(CultureInfo.InvariantCulture));
                    request.SetBody(MetadataSerializer.DataForMetadata(metadata), "application/x-dmap-tagged");
                    return request;
                });
            }
            byte[] artwork = mArtwork;
            if (artwork != null)
            {
                SendLater(() =>
                {
                    Request request = SessionRequest("SET_PARAMETER", false);
                    bool png = artwork.Length > 4 && artwork[0] == 0x89 && artwork[1] == 'P' && artwork[2] == 'N' && artwork[3] == 'G';
                    request.SetBody(artwork, png ? "image/png" : "image/jpeg");
                    return request;
                });
            }
        }

        static void AddMetadata(Dictionary<string, string> metadata, string key, string value)
        {
            if (value != null)
            {
                metadata[key] = value;
            }
        }

        #endregion

        #region Packets

        static short[] Block(short[] data, int index)
        {
            var block = new short[kSamplesPerPacket];
            Array.Copy(data, index * kSamplesPerPacket, block, 0, Math.Min(kSamplesPerPacket, data.Length - index * kSamplesPerPacket));
            return block;
        }

        /// <summary>
        /// The ALAC packet: RTP header (version 2, payload type 96, sequence number, timestamp,
        /// SSRC 0) and the encoded block.
        /// </summary>
        static RtpPacket BuildPacket(short[] block, ulong timestamp, ushort seqNum)
        {
            var header = new byte[kRtpHeaderSize];
            var rtpHeader = new RtpHeader();
            rtpHeader.PayloadType = kAudioPayloadType;
            rtpHeader.SequenceNumber = seqNum;
            rtpHeader.PacketData.CopyTo(header, 0);
            byte[] time = BitConverter.GetBytes((uint)timestamp);
            Endian.LEArray(time);
            time.CopyTo(header, 4);

            int size = 0;
            byte[] encoded;
            lock (sEncoder)
            {
                encoded = sEncoder.EncodeFrame(BufferConversion.Int16ArrayToByteArray(block), ref size);
            }
            var packet = new RtpPacket();
            packet.PacketType = RtpPacketType.AudioPacket;
            packet.UnencryptedAudioData = WithHeader(header, encoded, size);
            return packet;
        }

        /// <summary>
        /// Adds the form this speaker's personality sends, made from the ALAC one (L16 from the
        /// block, when there is one); false when it lacks it and can't make it.
        /// </summary>
        bool AddForm(RtpPacket packet, short[] block)
        {
            switch (mPersonality.AudioFormat)
            {
                case RemoteSpeakerPersonality.AudioFormatPersonalityValue.EncryptedALACAudioFormat:
                    if (packet.EncryptedAudioData == null)
                    {
                        var payload = new byte[packet.UnencryptedAudioData.Length - kRtpHeaderSize];
                        Array.Copy(packet.UnencryptedAudioData, kRtpHeaderSize, payload, 0, payload.Length);
                        packet.EncryptedAudioData = WithHeader(packet.UnencryptedAudioData, Crypt.Encrypt(payload, sAESKey, sAESIV), payload.Length);
                    }
                    return true;
                case RemoteSpeakerPersonality.AudioFormatPersonalityValue.L16AudioFormat:
                    if (packet.L16AudioData == null && block != null)
                    {
                        byte[] samples = BufferConversion.Int16ArrayToBigEndianByteArray(block);
                        packet.L16AudioData = WithHeader(packet.UnencryptedAudioData, samples, samples.Length);
                    }
                    return packet.L16AudioData != null;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The RTP header at the start of header, then length bytes of payload.
        /// </summary>
        static byte[] WithHeader(byte[] header, byte[] payload, int length)
        {
            var packet = new byte[kRtpHeaderSize + length];
            Array.Copy(header, packet, kRtpHeaderSize);
            Array.Copy(payload, 0, packet, kRtpHeaderSize, length);
            return packet;
        }

        #endregion

        string TxtValue(string key)
        {
            string value;
            return mTxt.TryGetValue(key, out value) ? value : null;
        }

        Exception SpeakerError(Exception ex)
        {
            return ex is SpeakerException || ex is RtspException ? ex : new SpeakerException(this, kCouldNotConnect, ex.Message);
        }

        static string UriAddress(IPAddress address)
        {
            return address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString();
        }

        static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            sRandom.GetBytes(bytes);
            return bytes;
        }
    }
}
