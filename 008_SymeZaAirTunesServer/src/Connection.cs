/*
 * Ties one sender's RTSP session over TCP to the RTP audio, control and timing channels, and
 * reports the session's health, volume, identity and metadata to the rest of the server. The
 * constructor builds the RTSP, audio and control parts and wires their events. Run starts the
 * general health watcher and those three parts. The timing part is created only when the RTSP side
 * calls SetRemotePorts with the sender's ports. Every part shares one SyncCloseSignaler. Stop
 * moves teardown onto the Server.Invokable thread, and DidStop is raised at most once.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SymeZa.AirTunes.Server;
using SymeZa.AirTunes.Server.Rtsp;
using SymeZa.AirTunes.Server.Rtp;
using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server
{
    /// <summary>
    /// Implements RtspConnectionDelegate, so the RTSP connection calls back into it for local
    /// ports, remote ports, parameters, metadata and volume. It owns every sub-connection and both
    /// health watchers, and releases them in Dispose.
    /// </summary>
    public class Connection : RtspConnectionDelegate, IDisposable
    {
            #region Events

            /// <summary>
            /// Raised only when a CLIENT-INSTANCE-IDENTIFIER parameter parses to a Guid that
            /// differs from the current SSRClientID.
            /// </summary>
            public event ConnectionEventHandler ClientIDChanged;

            /// <summary>
            /// DidStop is raised once, from RealStop. HealthChanged and PlaybackVolumeChanged are
            /// raised with null event args, not EventArgs.Empty.
            /// </summary>
            public event EventHandler DidStop;
            public event EventHandler HealthChanged;
            public event EventHandler StatusTextChanged;
            public event EventHandler PlaybackVolumeChanged;
            /// <summary>
            /// Raised from the background lookup thread started by HumanReadablePeerName, or on
            /// whatever thread calls SetClientComputerName, so handlers may run off the UI thread.
            /// </summary>
            public event EventHandler ResolvedRemoteComputerName;
            public event EventHandler DidAuthenticate;
            /// <summary>
            /// Forwarded unchanged from the RTSP connection's own IsReady event.
            /// </summary>
            public event EventHandler IsReady;

            public event EventHandler<MetadataEventArgs> MetadataChanged;
            public event EventHandler<MetadataImageEventArgs> MetadataImageChanged;

            #endregion

            #region Public Members

            /// <summary>
            /// Stays null until the sender sends a DACP-ID parameter through SetParameter.
            /// </summary>
            public string DACPID
            {
                get { return mDACPID; }
            }

            /// <summary>
            /// Starts as Guid.Empty. SetParameter sets it to a new CLIENT-INSTANCE-IDENTIFIER value
            /// and resets it to Empty when that value is not a valid GUID. This setter raises no
            /// ClientIDChanged.
            /// </summary>
            public Guid SSRClientID
            {
                get { return mSSRClientID; }
                set { mSSRClientID = value; }
            }

            /// <summary>
            /// The key is not stored here; get and set go straight to the RTSP connection.
            /// </summary>
            public Dictionary<string, string> RSAKey {
                get { return mRTSPConnection.RSAKey; }
                set { mRTSPConnection.RSAKey = value; }
            }

            /// <summary>
            /// The sender's RTSP User-Agent header; null until its first request.
            /// </summary>
            public string UserAgent {
                get { return mRTSPConnection.UserAgent; }
            }

            #endregion

            #region Initialization

            /// <summary>
            /// These pairs go to ConnectionHealthWatcher as its unhappy and death intervals. The
            /// audio watcher uses tighter windows (1 s and 10 s) than the general watcher (5 s and
            /// 15 s).
            /// </summary>
            private readonly TimeSpan kGeneralUnhappyInterval = TimeSpan.FromSeconds(5);
            private readonly TimeSpan kGeneralDeathInterval = TimeSpan.FromSeconds(15);
            private readonly TimeSpan kAudioUnhappyInterval = TimeSpan.FromSeconds(1);
            private readonly TimeSpan kAudioDeathInterval = TimeSpan.FromSeconds(10);

            /// <summary>
            /// The close signaler is created first because every component takes it. The RTSP
            /// connection gets `this` as its delegate. The general watcher is subscribed here but
            /// only started in Run.
            /// </summary>
            public Connection(ISyncedAudioPlayerFactory audioPlayerFactory, TcpClient tcpClient)
            {
                mRTSPTcpClient = tcpClient;
                mCloseSignaler = new SyncCloseSignaler();

                // Fed by packets from every component except the audio connection.
                mGeneralHealthWatcher = new ConnectionHealthWatcher(kGeneralUnhappyInterval, kGeneralDeathInterval);
                mGeneralHealthWatcher.HealthChanged += new HealthWatcherHealthChanged(HealthWatcher_HealthChanged);

                SymeZa.Logger.SharedLogger.Write("Making RTSP Connection");
                mRTSPConnection = new RtspConnection(tcpClient, mCloseSignaler, this);
                // All components report packets to the same handler, which tells them apart by
                // sender.
                mRTSPConnection.ReceivedPacket += new ReceivedPacket(ConnectionComponent_ReceivedPacket);
                mRTSPConnection.ConnectionClosed += new EventHandler(mRTSPConnection_ConnectionClosed);
                mRTSPConnection.IsReady += new EventHandler(mRTSPConnection_IsReady);
                
                // Key and IV bytes from the RTSP exchange are assigned to the audio connection as
                // given.
                mRTSPConnection.ReceivedAESIV += new ReceivedData(mRTSPConnection_ReceivedAESIV);
                mRTSPConnection.ReceivedAESKey += new ReceivedData(mRTSPConnection_ReceivedAESKey);

                SymeZa.Logger.SharedLogger.Write("Making RTP Audio Connection");
                // The audio socket uses the accepted TCP client's address family, so it matches
                // the sender's IPv4 or IPv6.
                mRTPAudioConnection = new Rtp.Audio.RtpAudioConnection(audioPlayerFactory, mCloseSignaler, tcpClient.Client.AddressFamily);
                mRTPAudioConnection.ReceivedPacket += new ReceivedPacket(ConnectionComponent_ReceivedPacket);
                mRTPAudioConnection.ReceivedNewSequenceNumber += new SymeZa.AirTunes.Server.Rtp.Audio.ReceivedNewSequenceNumberEventHandler(mRTPAudioConnection_ReceivedNewSequenceNumber);
                mRTPAudioConnection.ReceivedOldSequenceNumber += new SymeZa.AirTunes.Server.Rtp.Audio.ReceivedOldSequenceNumberEventHandler(mRTPAudioConnection_ReceivedOldSequenceNumber);

                SymeZa.Logger.SharedLogger.Write("Making RTP Control Connection");
                mRTPControlConnection = new Rtp.RtpControlConnection(mCloseSignaler,tcpClient.Client.AddressFamily);
                mRTPControlConnection.ReceivedPacket += new ReceivedPacket(ConnectionComponent_ReceivedPacket);
                mRTPControlConnection.PlayTimestampTime += new PlayTimestampTimeEventHandler(mRTPControlConnection_PlayTimestampTime);
                
                // GetLocalPorts reads the timing connection's Port, so that call relies on
                // SetRemotePorts having already created it.
                mRTPTimingConnection = null;
            }

            void mRTSPConnection_IsReady(object sender, EventArgs e)
            {
                OnIsReady(e);
            }

            void mRTSPConnection_ReceivedAESKey(object sender, byte[] theData)
            {
                mRTPAudioConnection.AESKey = theData;
            }

            void mRTSPConnection_ReceivedAESIV(object sender, byte[] theData)
            {
                mRTPAudioConnection.AESIV = theData;
            }

            /// <summary>
            /// Starts the health watcher, then RTSP, control and audio. The timing connection is
            /// not started here.
            /// </summary>
            public void Run()
            {   
                 //Start off basic health monitoring.
                mGeneralHealthWatcher.Run();

                //You can call Run() on these connections now. They can then begin Run()'ing their 
                //sub-threads.
                mRTSPConnection.Run();
                mRTPControlConnection.Run();
                mRTPAudioConnection.Run();

              //Timing connection needs to be started later, after we get the details back from the client.
            }

            /* Call this when your device routing has changed! Not 
             * when users route audio to devices - your AudioPlayerApplication 
             * object shouldshould have already switched that device out for you -
             * but specifically when you need to re-enumerate devices because something
             * has changed.
             * */
            public void ResetAudioPlayer(ISyncedAudioPlayerFactory factory)
            {
                // Passes the shared close signaler, so the replacement player watches the same
                // shutdown signal as every other component.
                mRTPAudioConnection.PacketPlayer.ResetAudioPlayer(factory, mCloseSignaler);
            }
            #endregion

            #region Tear-down

            /// <summary>
            /// The mHasStopped flag turns repeat calls into no-ops, so DidStop fires at most once.
            /// The flag has no lock, so it relies on Stop running it on the Invokable thread. Both
            /// watchers stop first, and the shared signal is raised before each part's Stop. The
            /// timing connection may still be null if SetRemotePorts never ran.
            /// </summary>
            private void RealStop()
            {
                if (mHasStopped == false)
                {
                    mHasStopped = true;
                    mGeneralHealthWatcher.Stop();
                    if (mAudioHealthWatcher != null)
                    {
                        mAudioHealthWatcher.Stop();
                    }

                    mCloseSignaler.SignalClose();

                    mRTSPConnection.Stop();
                    mRTPAudioConnection.Stop();
                    mRTPControlConnection.Stop();

                    if (mRTPTimingConnection != null)
                    {
                        mRTPTimingConnection.Stop();
                    }
                    
                    OnDidStop(null);
                }
            }

            /// <summary>
            /// Off the Invokable thread, BeginInvoke queues RealStop and returns at once without
            /// waiting for teardown. This also lets the RTSP ConnectionClosed handler call Stop
            /// without blocking.
            /// </summary>
            public void Stop()
            {
                if (Server.Invokable.InvokeRequired)
                {
                    Server.Invokable.BeginInvoke((MethodInvoker)delegate
                    {
                        RealStop();
                    }, null);
                }
                else
                {
                    RealStop();
                }
            }

            #endregion

            #region Properties

            /// <summary>
            /// The combined value last computed in HealthWatcher_HealthChanged. It keeps the enum's
            /// default until a watcher reports a change.
            /// </summary>
            public ConnectionHealth Health
            {
                get { return mHealth; }
            }

            /// <summary>
            /// Each packet counter forwards to the audio connection and reads 0 when there is none.
            /// </summary>
            public int AudioPacketsReceived
            {
                get
                {
                    if (mRTPAudioConnection != null)
                    {
                        return mRTPAudioConnection.PacketsReceived;
                    }
                    return 0;
                }
            }

            public int AudioPacketsLost
            {
                get
                {
                    if (mRTPAudioConnection != null)
                    {
                        return mRTPAudioConnection.PacketsLost;
                    }
                    return 0;
                }
            }

            public int RecentPacketsReceived
            {
                get
                {
                    if (mRTPAudioConnection != null)
                    {
                        return mRTPAudioConnection.RecentPacketsReceived;
                    }
                    return 0;
                }
            }

            public int RecentPacketsLost
            {
                get
                {
                    if (mRTPAudioConnection != null)
                    {
                        return mRTPAudioConnection.RecentPacketsLost;
                    }
                    return 0;
                }
            }

            /// <summary>
            /// Returns the endpoint text of the TCP peer, or an empty string when the socket or its
            /// remote endpoint is null.
            /// </summary>
            public string HumanReadablePeerAddress
            {
                get
                {
                    if (mRTSPTcpClient.Client != null && mRTSPTcpClient.Client.RemoteEndPoint != null)
                    {
                        return mRTSPTcpClient.Client.RemoteEndPoint.ToString();
                    }
                    return "";
                }
            }

            /// <summary>
            /// Returns the cached name when there is one. Otherwise it starts a background lookup
            /// and returns an empty string at once. Callers should read again once
            /// ResolvedRemoteComputerName fires.
            /// </summary>
            public string HumanReadablePeerName
            {
                get
                {
                    if (mComputerName != null)
                    {
                        return mComputerName;
                    }
                    else
                    {
                        if (mRTSPTcpClient.Client != null)
                        {
                            Thread thread = new Thread(delegate()
                            {
                                try
                                {
                                    string name = null;
                                    // The cast or Address read throws if RemoteEndPoint is null or
                                    // not an IPEndPoint. That lands in the catch below, which
                                    // stores "Unknown".
                                    IPAddress ipAddress = ((IPEndPoint)(mRTSPTcpClient.Client.RemoteEndPoint)).Address;
                                    BonjourExtensions bonjour = new BonjourExtensions();
                                    // A null result means no name was found, and a fixed generic
                                    // sender label is cached instead. Every branch, including the
                                    // catch, raises ResolvedRemoteComputerName.
                                    name = bonjour.GetBonjourNameFromIPAddress(ipAddress, 5000);
                                    if (name != null)
                                    {
                                        mComputerName = name;
                                        if (ResolvedRemoteComputerName != null)
                                        {
                                            ResolvedRemoteComputerName(this, new EventArgs());
                                        }
                                    }
                                    else
                                    {
                                        mComputerName = "AirPlay Sender";
                                        if (ResolvedRemoteComputerName != null)
                                        {
                                            ResolvedRemoteComputerName(this, new EventArgs());
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    mComputerName = "Unknown";
                                    if (ResolvedRemoteComputerName != null)
                                    {
                                        ResolvedRemoteComputerName(this, new EventArgs());
                                    }
                                }
                            });
                            thread.Start();
                            return "";
                        }
                        // Reached only when Client is null, so HumanReadablePeerAddress also
                        // returns an empty string here.
                        return HumanReadablePeerAddress;
                    }
                }
            }

            /// <summary>
            /// Passing false changes the volume without raising PlaybackVolumeChanged. SetParameter
            /// passes true, so volume changes from the sender are announced.
            /// </summary>
            public void SetPlaybackVolume(float newVolume, bool shouldNotifyGUI)
            {
                if (mRTPAudioConnection != null)
                {
                    mRTPAudioConnection.PlaybackVolume = newVolume;
                }

                if (shouldNotifyGUI)
                {
                    OnPlaybackVolumeChanged(null);
                }
            }

            /// <summary>
            /// Reads 1.0, full volume on the 0 to 1 scale SetParameter produces, when there is no
            /// audio connection.
            /// </summary>
            public float PlaybackVolume
            {
                get
                {
                    if (mRTPAudioConnection != null)
                    {
                        return mRTPAudioConnection.PlaybackVolume;
                    }
                    return 1.0f;
                }
            }

            #endregion

            #region Event Handlers

            /// <summary>
            /// Audio packets drive the audio watcher, and all other senders (RTSP, control, timing)
            /// drive the general watcher. The first audio packet only creates the audio watcher and
            /// is not itself counted.
            /// </summary>
            void ConnectionComponent_ReceivedPacket(object sender)
            {
                //We receive packets on random threads - invoke on our main UI thread.

                if (sender == mRTPAudioConnection)
                {
                    if (mAudioHealthWatcher == null)
                    {
                        // Invoke is synchronous: the receiving thread waits until the watcher
                        // exists. The second null check stops two racing threads from each
                        // creating a watcher.
                        Server.Invokable.Invoke((MethodInvoker)delegate
                        {
                            //Once we start receiving audio packets, we start monitoring for the 
                            //speedy death of the audio stream. Since we're on the main thread
                            //there's no risk of these being created more than once.
                            if (mAudioHealthWatcher == null)
                            {
                                mAudioHealthWatcher = new ConnectionHealthWatcher(kAudioUnhappyInterval, kAudioDeathInterval);
                                mAudioHealthWatcher.HealthChanged += new HealthWatcherHealthChanged(HealthWatcher_HealthChanged);
                                mAudioHealthWatcher.Run();   
                            }
                        }, null);
                    }
                    else
                    {
                        // After creation, packets are noted from the receiving thread itself, not
                        // marshalled.
                        mAudioHealthWatcher.NotePacketReceived();
                    }
                }
                else
                {
                    mGeneralHealthWatcher.NotePacketReceived();
                }

            }

            /// <summary>
            /// Before audio starts, only the general watcher counts. After that, the combined value
            /// is whichever watcher's Health has the larger integer value; for example, general 0
            /// and audio 2 gives 2. HealthChanged is raised only when the combined value actually
            /// differs.
            /// </summary>
            void HealthWatcher_HealthChanged(ConnectionHealthWatcher connectionHealth)
            {
                ConnectionHealth proposedHealth;
                if (mAudioHealthWatcher == null)
                {
                    proposedHealth = mGeneralHealthWatcher.Health;
                }
                else
                {
                    //work on the theory that one is suprarational, so the 
                    //lowest health to come from either should determine the health of the whole.
                    proposedHealth = (ConnectionHealth)Math.Max((int)mAudioHealthWatcher.Health,(int)mGeneralHealthWatcher.Health);
                }
                if (proposedHealth != mHealth)
                {
                    mHealth = proposedHealth;
                    OnHealthChanged(null);
                }

            }

            /// <summary>
            /// When the RTSP socket closes, the whole connection stops, including the RTP parts.
            /// </summary>
            void mRTSPConnection_ConnectionClosed(object sender, EventArgs e)
            {
                Stop();
            }

            /// <summary>
            /// Each new timing delta from the timing connection becomes the audio connection's
            /// ClockDelta.
            /// </summary>
            void mRTPTimingConnection_TimingDeltaChanged(Rtp.RtpTimingConnection connection, double delta)
            {
                mRTPAudioConnection.ClockDelta = delta;  
            }

            /// <summary>
            /// Sequence-number events from the audio connection go to the control connection, along
            /// with any missing range the audio side reported.
            /// </summary>
            void mRTPAudioConnection_ReceivedOldSequenceNumber(Rtp.Audio.RtpAudioConnection sender, ushort seqNum)
            {
                mRTPControlConnection.ReceivedOldSequenceNumber(seqNum);
            }

            void mRTPAudioConnection_ReceivedNewSequenceNumber(Rtp.Audio.RtpAudioConnection sender, ushort seqNum, RtpResendRange missingSequenceRange)
            {
                mRTPControlConnection.ReceivedNewSequenceNumber(seqNum, missingSequenceRange);
            }

            /// <summary>
            /// The timestamp and time pair from the control channel is passed to the audio
            /// connection's SetNowPlayingTimestamp.
            /// </summary>
            void mRTPControlConnection_PlayTimestampTime(Rtp.RtpControlConnection sender, ulong timestamp, TimeSpan atTime)
            {
                mRTPAudioConnection.SetNowPlayingTimestamp(timestamp, atTime);
            }

            #endregion

            #region OnEvent handlers

            /// <summary>
            /// Each On* helper checks for subscribers before raising, and subclasses can override
            /// it to change that.
            /// </summary>
            protected virtual void OnIsReady(EventArgs e)
            {
                if (IsReady != null) IsReady(this, e);
            }

            protected virtual void OnDidStop(EventArgs e)
            {
                if (DidStop != null) DidStop(this, e);
            }
            protected virtual void OnHealthChanged(EventArgs e)
            {
                if (HealthChanged != null) HealthChanged(this, e);
            }
            protected virtual void OnStatusTextChanged(EventArgs e)
            {
                if (StatusTextChanged != null) StatusTextChanged(this, e);
            }
            protected virtual void OnPlaybackVolumeChanged(EventArgs e)
            {
                if (PlaybackVolumeChanged != null) PlaybackVolumeChanged(this, e);
            }
            protected virtual void OnMetadataChanged(MetadataEventArgs e)
            {
                if (MetadataChanged != null) MetadataChanged(this, e);
            }
            protected virtual void OnMetadataImageChanged(MetadataImageEventArgs e)
            {
                if (MetadataImageChanged != null) MetadataImageChanged(this, e);
            }
            


            #endregion

            #region RTSPConnectionDelegate methods

            /// <summary>
            /// Reports the local ports of the audio, control and timing sockets and always returns
            /// true. It needs mRTPTimingConnection to be non-null.
            /// </summary>
            bool RtspConnectionDelegate.GetLocalPorts(out int serverPort, out int controlPort, out int timingPort)
            {
                serverPort = mRTPAudioConnection.Port;
                controlPort = mRTPControlConnection.Port;
                timingPort = mRTPTimingConnection.Port;
                return true;
            }

            /// <summary>
            /// The remote IP comes from the RTSP TCP peer, not from the request, so the timing and
            /// control targets are always the same host as RTSP. Only the ports come from the
            /// caller.
            /// </summary>
            bool RtspConnectionDelegate.SetRemotePorts(int controlPort, int timingPort)
            {
                IPAddress remoteAddress = ((IPEndPoint)(mRTSPTcpClient.Client.RemoteEndPoint)).Address;
                IPEndPoint endPoint = new IPEndPoint(remoteAddress, timingPort);

                // The timing connection is created once. A later call logs an error and keeps the
                // existing one, yet still returns true.
                if (mRTPTimingConnection == null)
                {
                    Logger.SharedLogger.Write("Starting timing connection to {0}", endPoint);

                    // The timing socket uses the remote address's family, matching the sender's IP
                    // version.
                    mRTPTimingConnection = new RtpTimingConnection(mCloseSignaler, endPoint, remoteAddress.AddressFamily);

                    mRTPTimingConnection.ReceivedPacket += new ReceivedPacket(ConnectionComponent_ReceivedPacket);
                    mRTPTimingConnection.TimingDeltaChanged += new TimingDeltaEventHandler(mRTPTimingConnection_TimingDeltaChanged);
                    //You can now fire the timing thread up! It will respect the closeSignaler just like 
                    //everything else that's inside us.
                    mRTPTimingConnection.Run();
                }
                else
                {
                    Logger.SharedLogger.Write("ERROR: Trying to recreate timing connection");
                }

                // Unlike the timing connection, the control target is replaced on every call.
                mRTPControlConnection.RemoteAddress = new IPEndPoint(remoteAddress, controlPort);

                return true;
            }

            /// <summary>
            /// Names are compared upper-cased with the invariant culture, so matching ignores case
            /// and locale. Unknown parameter names are only logged.
            /// </summary>
            void RtspConnectionDelegate.SetParameter(string parameter, string value)
            {
                Logger.SharedLogger.Write("Got paramater {0} = {1}", parameter, value);
                if (parameter.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == "VOLUME")
                {
                    var culture = System.Globalization.CultureInfo.InvariantCulture;
                    var numFormat = culture.NumberFormat;
                    Logger.SharedLogger.Write("Parsing '{0}' with {1} : '{2}'",value,culture.DisplayName,numFormat.NumberDecimalSeparator);
                    // Parsing with the invariant format reads '.' as the decimal point whatever
                    // the machine's locale. float.Parse throws FormatException for text that is
                    // not a number.
                    float newVolume = float.Parse(value,numFormat);
                    //Normalize to the 0-1 range Neurotransmitter's volume control uses
                    newVolume = newVolume/30.0f + 1.0f;

                    //Min/Max clamp to protect against software throwing a tantrum if for some reason we parse 
                    //this to something crazy & allow us to look more like the native Airport implementation.
                    newVolume = Math.Min(newVolume, 1.0f);
                    newVolume = Math.Max(newVolume, 0.0f);

                    SetPlaybackVolume(newVolume, true);
                }
                else if (parameter.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == "DACP-ID")
                {
                    // Stored exactly as received, with no validation.
                    mDACPID = value;
                }
                else if (parameter.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == "CLIENT-INSTANCE-IDENTIFIER")
                {
                    try
                    {
                        // The Guid constructor throws on null or badly formed text. The catch then
                        // resets the ID to Empty without raising ClientIDChanged.
                        Guid newID = new Guid(value);
                        if ((newID.Equals(mSSRClientID) == false))
                        {
                            Logger.SharedLogger.Write("New SSR Client ID for connection. {0}", newID);
                        
                            mSSRClientID = newID;
                            if (ClientIDChanged != null)
                            {
                                ClientIDChanged(this, new ConnectionEventArgs(this));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.SharedLogger.Write("Invalid GUID for Client identifier. {0}", e);
                        mSSRClientID = Guid.Empty;
                    }
                }
            }

            /// <summary>
            /// Stored on the control connection only; nothing else here uses it.
            /// </summary>
            void RtspConnectionDelegate.SetSamplesPerPacket(uint samplesPerPacket)
            {
                mRTPControlConnection.SamplesPerPacket = samplesPerPacket;
            }

            /// <summary>
            /// A name supplied over RTSP replaces any cached name and raises
            /// ResolvedRemoteComputerName straight away.
            /// </summary>
            void RtspConnectionDelegate.SetClientComputerName(string name)
            {
                mComputerName = name;
                if (ResolvedRemoteComputerName != null)
                {
                    ResolvedRemoteComputerName(this, EventArgs.Empty);
                }
            }

            /// <summary>
            /// A flush request from RTSP is forwarded to the audio connection.
            /// </summary>
            void RtspConnectionDelegate.RTSPRequestFlush()
            {
                mRTPAudioConnection.Flush();
            }

            void RtspConnectionDelegate.SetMetadata(IDictionary<string, string> metadata)
            {
                // Copies the pairs into a new Dictionary, so handlers get their own instance
                // rather than the caller's IDictionary.
                this.OnMetadataChanged(new MetadataEventArgs(new Dictionary<string, string>(metadata)));
            }

            void RtspConnectionDelegate.SetMetadataImage(string base64, string mimeType)
            {
                // The artwork is passed on still base-64 encoded, along with its MIME type.
                this.OnMetadataImageChanged(new MetadataImageEventArgs(base64, mimeType));
            }

            /// <summary>
            /// Reads the same property the UI reads, so it is 1.0 when there is no audio
            /// connection.
            /// </summary>
            float RtspConnectionDelegate.GetPlaybackVolume()
            {
                return PlaybackVolume;
            }

            #endregion

            #region Disposal

            /// <summary>
            /// Releases everything now and suppresses the finalizer. The finalizer calls
            /// Dispose(false), which does nothing.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Does not go through RealStop, so neither mHasStopped nor DidStop is touched. It
            /// raises the close signal again before disposing the signaler, the watchers and every
            /// component, skipping the timing connection and audio watcher if they were never
            /// created.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    mCloseSignaler.SignalClose();
                    mCloseSignaler.Dispose();

                    mGeneralHealthWatcher.Dispose();

                    mRTSPConnection.Dispose();
                    mRTPAudioConnection.Dispose();
                    mRTPControlConnection.Dispose();
                    if (mRTPTimingConnection != null)
                    {
                        mRTPTimingConnection.Dispose();
                    }
                    if (mAudioHealthWatcher != null)
                    {
                        mAudioHealthWatcher.Dispose();
                    }
                }
            }

            ~Connection()
            {
                Dispose(false);
            }
            #endregion

            #region Metadata KeyNames

            /// <summary>
            /// Keys used in metadata dictionaries, where the _V2 constants are a separate key set.
            /// Nothing in this class reads any of them.
            /// </summary>
            public const string AFSMetadataTitleKey = "title";
            public const string AFSMetadataAlbumKey = "album";
            public const string AFSMetadataArtistKey = "artist";

            public const string AFSMetadataSourceKey = "source";
            public const string AFSMetadataMachineNameKey = "machine-name";
            public const string AFSMetadataMachineModelKey = "machine-model";
            public const string AFSMetadataSourceIconKey = "icon";

            public const string AFSMetadataTitle_V2Key = "title_v2";
            public const string AFSMetadataAlbum_V2Key = "album_v2";
            public const string AFSMetadataArtist_V2Key = "artist_v2";

            public const string AFSMetadataSource_V2Key = "source-name_v2";
            public const string AFSMetadataMachineName_V2Key = "machine-name_v2";
            public const string AFSMetadataMachineModel_V2Key = "machine-model_v2";
            #endregion

            #region Private Members

            /// <summary>
            /// The accepted TCP client. Its RemoteEndPoint supplies the sender's IP for the timing
            /// and control targets and for the name lookup.
            /// </summary>
            TcpClient mRTSPTcpClient;
            RtspConnection mRTSPConnection;
            Rtp.Audio.RtpAudioConnection mRTPAudioConnection;
            Rtp.RtpControlConnection mRTPControlConnection;
            /// <summary>
            /// Null until SetRemotePorts runs, so teardown code checks it before use.
            /// </summary>
            Rtp.RtpTimingConnection mRTPTimingConnection;

            /// <summary>
            /// Shared by every component and by the audio player reset; signalled in both RealStop
            /// and Dispose.
            /// </summary>
            SyncCloseSignaler mCloseSignaler;

            ConnectionHealthWatcher mGeneralHealthWatcher;
            /// <summary>
            /// Null until the first audio packet arrives. Its null state decides whether audio
            /// health counts toward mHealth.
            /// </summary>
            ConnectionHealthWatcher mAudioHealthWatcher;

            ConnectionHealth mHealth;

            /// <summary>
            /// Null until a lookup finishes or RTSP supplies a name. It is written from the
            /// background lookup thread as well as from the RTSP callback.
            /// </summary>
            string mComputerName;
            string mDACPID;
            Guid mSSRClientID = Guid.Empty;

            /// <summary>
            /// Set once by RealStop and never cleared.
            /// </summary>
            bool mHasStopped = false;
            #endregion

    }

    #region MetadataEventArgs Class

    /// <summary>
    /// Carries the copied metadata dictionary to handlers. The setter lets a handler replace it for
    /// handlers after it.
    /// </summary>
    public class MetadataEventArgs : EventArgs
    {
        public MetadataEventArgs(Dictionary<string, string> metadata)
        {
            this.metadata = metadata;
        }

        #region Private Variables

        private Dictionary<string, string> metadata;

        #endregion

        #region Properties

        public Dictionary<string, string> Metadata
        {
            get { return metadata; }
            set { metadata = value; }
        }

        #endregion
    }
    #endregion

    #region MetadataImageEventArgs Class

    /// <summary>
    /// This carries the artwork as received: base-64 text and its MIME type.
    /// </summary>
    public class MetadataImageEventArgs : EventArgs
    {
        /// <summary>
        /// Stores both strings exactly as given, without decoding or checking them.
        /// </summary>
        public MetadataImageEventArgs(string base64ImageData, string mimeType)
        {
            this.base64ImageData = base64ImageData;
            this.mimeType = mimeType;
        }

        #region Private Variables

        private string base64ImageData;
        private string mimeType;

        #endregion

        #region Properties

        public string Base64ImageData
        {
            get { return base64ImageData; }
            set { base64ImageData = value; }
        }

        public string MimeType
        {
            get { return mimeType; }
            set { mimeType = value; }
        }

        #endregion
    }
    #endregion
}
