/*
 * Connects a speaker cabinet and an audio-source interface to a remote-control message server. The
 * constructor hooks cabinet and metadata events and starts the server. Each incoming request
 * reaches _ssrServer_MessageReceived, which picks a handler by the message's concrete type. That
 * handler builds a reply carrying the request's ID and sends it back on the same connection.
 * Cabinet, speaker and setting changes go out as notifications, either to connections that
 * subscribed by name or to every connection. Connect and disconnect requests are answered later,
 * from one-shot handlers on the speaker's events, and Dispose or the finalizer stop the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Media.Imaging;
using SymeZa.Epidermis;
using SymeZa.Neurotransmitter;
using SymeZa.SlipstreamRemote;

namespace SymeZa.AirTunes.SSR
{
    internal class SSRController : IDisposable
    {

        /// <summary>
        /// Starts true. It is reported through RemoteControlEnabled, and GetSourceMetadata ANDs it
        /// with the provider's own capability for remoteControlAvailable.
        /// </summary>
        private bool _allowSSRRemoteControl = true;
        /// <summary>
        /// Lock object for GetNextMessageID. CleanUpManagedResources sets it to null, after which
        /// GetNextMessageID returns "0" without touching the counter.
        /// </summary>
        private string _msgIDLock = "";
        /// <summary>
        /// Held for the whole of GetSourceMetadata, so concurrent metadata requests build and send
        /// their replies one at a time.
        /// </summary>
        readonly string _metadataLock = "";
        /// <summary>
        /// Starts true. It is reported as CanConnect in subscribe replies and
        /// remote-control-changed notifications, and CanConnectToSpeaker answers false whenever it
        /// is false.
        /// </summary>
        private bool _ssrEnabled = true;

        /// <summary>
        /// Copied from the server once, right after StartServer in the constructor. It becomes null
        /// after Dispose.
        /// </summary>
        public string SSRInstanceID
        {
            get { return _ssrInstanceID; }
        }

        private SSRServer _ssrServer;
        private SpeakerCabinet _cabinet;
        private ISourceInterface _sourceInterface;
        /// <summary>
        /// Compared against the client's password in Authenticate. While it is non-null,
        /// ConnectToSpeaker accepts only DACP-authenticated connections.
        /// </summary>
        private string _ssrPassword;
        /// <summary>
        /// Incremented only inside GetNextMessageID, so the first ID handed out is "1".
        /// </summary>
        private int _lastMessageID;

        private string _ssrInstanceID;

        /// <summary>
        /// The address the remote-control server listens on: any (tests set the loopback one).
        /// </summary>
        internal static IPAddress ListenAddress = IPAddress.Any;

        /// <summary>
        /// Setting this, even to the same value, broadcasts a speaker-state message listing every
        /// non-local speaker to all connections.
        /// </summary>
        public bool SSREnabled
        {
            get { return _ssrEnabled; }
            set
            {
                _ssrEnabled = value;
                NotifySpeakerStateChanged();
            }
        }
        /// <summary>
        /// Setting this sends two messages in order: a data-less metadata-changed message to all
        /// connections, then a remote-control-changed message with both flags to subscribed
        /// connections only.
        /// </summary>
        public bool RemoteControlEnabled
        {
            get { return _allowSSRRemoteControl; }
            set
            {
                _allowSSRRemoteControl = value;
                NotifyMetadataChanged();
                NotifyRemoteControlChanged();
            }
        }
        /// <summary>
        /// Handlers are attached before the server starts, so the first request can already be
        /// dispatched. The static ListenAddress is read here, so changing it afterwards affects
        /// only controllers built later. The instance ID is read after StartServer.
        /// </summary>
        public SSRController(SpeakerCabinet cab,ISourceInterface sourceInterface)
        {
            _cabinet = cab;
            _cabinet.MetadataProvider.MetadataDidUpdate += MetadataProvider_MetadataDidUpdate;
            _cabinet.DidAddSpeaker += _cabinet_DidAddSpeaker;
            _cabinet.DidRemoveSpeaker += _cabinet_DidRemoveSpeaker;
            _sourceInterface = sourceInterface;
            _ssrServer = new SSRServer(System.Environment.MachineName);
            _ssrServer.MessageReceived += _ssrServer_MessageReceived;
            _ssrServer.ListenAddress = ListenAddress;
            _ssrServer.StartServer();
            _ssrInstanceID = _ssrServer.SSRInstanceID;
        }

        /// <summary>
        /// Only stops listening. The server object and all event subscriptions stay in place;
        /// Dispose additionally disposes the server.
        /// </summary>
        public void Stop()
        {
            if (_ssrServer != null)
            {
                _ssrServer.StopServer();
            }
        }

        /// <summary>
        /// The removed speaker is still turned into a full list entry, so clients can match it by
        /// LongIdentifier. It goes only to connections subscribed to this message type.
        /// </summary>
        void _cabinet_DidRemoveSpeaker(object sender, SpeakerCabinetEventArgs e)
        {
            SSRSpeakerListChangedMessage msg = new SSRSpeakerListChangedMessage();
            SSRSpeakerDictionary newspeaker = BuildSpeakerListEntry(e.Speaker);
            msg.Speakers.Add(newspeaker);
            msg.ChangeType = SSRChangeType.RemoveSpeaker;
            _ssrServer.SendMessageToSubscribedConnections(msg);
        }

        /// <summary>
        /// Subscribes the new speaker's state and volume events so its later changes are forwarded.
        /// Speakers already in the cabinet when the controller was built are not hooked here.
        /// </summary>
        void _cabinet_DidAddSpeaker(object sender, SpeakerCabinetEventArgs e)
        {
            e.Speaker.SpeakerStateDidChange += SpeakerStateDidChange;
            e.Speaker.SpeakerVolumeChanged += SpeakerVolumeChanged;
            SSRSpeakerListChangedMessage msg = new SSRSpeakerListChangedMessage();
            SSRSpeakerDictionary newspeaker = BuildSpeakerListEntry(e.Speaker);
            msg.Speakers.Add(newspeaker);
            msg.ChangeType = SSRChangeType.AddSpeaker;
            _ssrServer.SendMessageToSubscribedConnections(msg);
        }


        /// <summary>
        /// The volume is read back from the speaker rather than from the event args. The cast
        /// throws if the sender is not a Speaker.
        /// </summary>
        private void SpeakerVolumeChanged(object sender, SpeakerVolumeDidChangeEventArgs e)
        {
            Speaker s = (Speaker)sender;
            SSRSpeakerVolumeChangedMessage msg = new SSRSpeakerVolumeChangedMessage();
            msg.LongIdentifier = s.Identifier;
            msg.Volume = s.Volume;
            _ssrServer.SendMessageToSubscribedConnections(msg);
        }

        /// <summary>
        /// Sends up to two messages. A connected-changed message goes to subscribers only for the
        /// Connected and Disconnected states. A speaker-state message goes to all connections for
        /// every state change. For example, a move to an in-between state produces only the second
        /// message.
        /// </summary>
        private void SpeakerStateDidChange(object sender, ConnectionStateDidChangeEventArgs e)
        {
            Speaker s = (Speaker)sender;

            if ((e.State == ConnectionState.Connected) | (e.State == ConnectionState.Disconnected))
            {
                SSRSpeakerConnectedChangedMessage msg = new SSRSpeakerConnectedChangedMessage();
                msg.LongIdentifier = s.Identifier;
                msg.Connected = (e.State == ConnectionState.Connected ? true : false);
                _ssrServer.SendMessageToSubscribedConnections(msg);
            }

     
            SSRSpeakerStateChangedMessage m;
            // Obtained from the message factory by type rather than constructed directly, so the
            // cast must match what the factory returns for speakerStateChanged.
            m = (SSRSpeakerStateChangedMessage)SSRMessageFactory.GetMessage(SSRMessageTypes.speakerStateChanged);

            m.LongIdentifiers.Add(s.Identifier);
            m.Identifiers.Add(s.MacAddress);

            // Unlike NotifySpeakerStateChanged, this message is stamped with a fresh counter
            // value.
            m.RequestID = GetNextMessageID();

            _ssrServer.SendMessageToAllConnections(m);
        }

        /// <summary>
        /// The first matching type in this chain wins. Handlers reply using the request's
        /// RequestID. The two fallback paths below reply using e.Message.MessageID.
        /// </summary>
        void _ssrServer_MessageReceived(SSRConnection sender, SSRMessageEventArgs e)
        {
            try
            {
                if (e.Message is SSRAuthenticateMessage)
                {
                    Authenticate(sender, (SSRAuthenticateMessage)e.Message);
                }
                else if (e.Message is SSRAuthenticationNonceMessage)
                {
                    AuthenticationNonce(sender, (SSRAuthenticationNonceMessage)e.Message);
                }
                else if (e.Message is SSRConnectToSpeakerMessage)
                {
                    ConnectToSpeaker(sender, (SSRConnectToSpeakerMessage)e.Message);
                }
                else if (e.Message is SSRRemoteCommandMessage)
                {
                    ExecuteRemoteCommand(sender, (SSRRemoteCommandMessage)e.Message);
                }
                else if (e.Message is SSRCanConnectToSpeakerMessage)
                {
                    CanConnectToSpeaker(sender, (SSRCanConnectToSpeakerMessage)e.Message);
                }
                else if (e.Message is SSRDisconnectSpeakerMessage)
                {
                    DisconnectSpeaker(sender, (SSRDisconnectSpeakerMessage)e.Message);
                }
                else if (e.Message is SSRGetSourceMetadataMessage)
                {
                    GetSourceMetadata(sender, (SSRGetSourceMetadataMessage)e.Message);
                }
                else if (e.Message is SSRGetDACPPortMessage)
                {
                    GetDACPPort(sender, (SSRGetDACPPortMessage)e.Message);
                }
                else if (e.Message is SSRGetRemoteCommandCapabilitiesMessage)
                {
                    GetRemoteCommandCapabilities(sender, (SSRGetRemoteCommandCapabilitiesMessage)e.Message);
                }
                else if (e.Message is SSRSynchronizeSourceDefaultsMessage)
                {
                    SynchronizeSourceDefaults(sender, (SSRSynchronizeSourceDefaultsMessage)e.Message);
                }
                else if (e.Message is SSRSubscribeMessage)
                {
                    Subscribe(sender, (SSRSubscribeMessage)e.Message);
                }
                else if (e.Message is SSRGetSourceListMessage)
                {
                    GetSourceList(sender, (SSRGetSourceListMessage)e.Message);
                }
                else if (e.Message is SSRSelectSourceMessage)
                {
                    SelectSource(sender, (SSRSelectSourceMessage)e.Message);
                }
                else if (e.Message is SSRGetSpeakerListMessage)
                {
                    GetSpeakerList(sender, (SSRGetSpeakerListMessage)e.Message);
                }
                else if (e.Message is SSRGetSpeakerMessage)
                {
                    GetSpeaker(sender, (SSRGetSpeakerMessage)e.Message);
                }
                else if (e.Message is SSRSetSpeakerVolumeMessage)
                {
                    SetSpeakerVolume(sender, (SSRSetSpeakerVolumeMessage)e.Message);
                }
                else
                {
                    // Any message type not listed above gets code 404 instead of being dropped
                    // silently.
                    SSRErrorReplyMessage rm = new SSRErrorReplyMessage();
                    rm.ReplyID = e.Message.MessageID;
                    rm.ErrorCode = 404;
                    rm.ErrorExplanation = "Unknown request.";
                    sender.SendMessage(rm);
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping a handler, including ones from Convert or a null
                // property, becomes a 500 reply carrying the exception text. The server's receive
                // path never sees it.
                SSRErrorReplyMessage rm = new SSRErrorReplyMessage();
                rm.ReplyID = e.Message.MessageID;
                rm.ErrorCode = 500;
                rm.ErrorExplanation = ex.Message;
                sender.SendMessage(rm);

            }
        }


        /// <summary>
        /// Each notification name is registered with the server as given. The reply echoes the same
        /// names with a fresh speaker snapshot and the two current flags, so the client starts from
        /// a known state.
        /// </summary>
        private void Subscribe(SSRConnection sender,SSRSubscribeMessage msg )
        {
            SSRSubscribeReplyMessage replymsg = new SSRSubscribeReplyMessage();
            replymsg.ReplyID = msg.RequestID;
            foreach (string notification in msg.Notifications )
            {
                _ssrServer.AddSubscriberForMessage(sender, notification);
            }
            List<SSRSpeakerDictionary> speakers = BuildSpeakerDictionary();
            replymsg.Speakers = speakers;
            replymsg.Notifications = msg.Notifications;
            replymsg.CanConnect = SSREnabled;
            replymsg.CanRemoteControl = RemoteControlEnabled;

            sender.SendMessage(replymsg);
        }

        /// <summary>
        /// Speakers come first, then groups. Each entry is built in its own try, so one speaker
        /// that fails while being read is logged and left out instead of failing the whole list.
        /// Groups are copied with ToArray before iterating.
        /// </summary>
        private List<SSRSpeakerDictionary> BuildSpeakerDictionary()
        {
            List<SSRSpeakerDictionary> result = new List<SSRSpeakerDictionary>();
            foreach (var s in _cabinet.AllSpeakers)
            {
                try
                {
                    SSRSpeakerDictionary d = BuildSpeakerListEntry(s);
                    result.Add(d);
                }
                catch (Exception)
                {
                    Logger.Write("Speaker disappeared while building speaker dictionary.");
                }
            }
            foreach (var g in _cabinet.SpeakerGroups.ToArray())
            {
                try
                {
                    SSRSpeakerDictionary d = BuildSpeakerListEntry(g);
                    result.Add(d);
                }
                catch (Exception)
                {
                    Logger.Write("Speaker disappeared while building speaker dictionary.");
                }
            }
            return result;
        }

        /// <summary>
        /// The local speaker is reported under the fixed LocalSpeaker.kIdentifier rather than its
        /// own Identifier, which is what GetSpeaker and SetSpeakerVolume compare against. Connected
        /// and Password are true only for the exact Connected state and Password authorization
        /// type. Any destination type not named in the switch falls back to "airplay".
        /// </summary>
        private SSRSpeakerDictionary BuildSpeakerListEntry(Speaker s)
        {
            SSRSpeakerDictionary d = new SSRSpeakerDictionary();
            if (s.SpeakerType == AudioDestinationType.Local)
            {
                d.LongIdentifier = LocalSpeaker.kIdentifier;
            }
            else
            {
                d.LongIdentifier = s.Identifier;
            }
            d.Name = s.Name;
            d.Volume = s.Volume;
            d.Connected = (s.State == ConnectionState.Connected ? true : false);
            d.Password = (s.AuthorizationType == SpeakerAuthorizationType.Password ? true : false);
            switch (s.SpeakerType)
            {
                case AudioDestinationType.Local:
                    d.Type = "local";
                    break;
                case AudioDestinationType.Group:
                    d.Type = "group";
                    break;
                case AudioDestinationType.Bluetooth:
                    d.Type = "bluetooth";
                    break;
                case AudioDestinationType.Chromecast:
                    d.Type = "chromecast";
                    break;
                default:
                    d.Type = "airplay";
                    break;
            }
            return d;
        }

        /// <summary>
        /// Uses the same builder as Subscribe, so both replies list speakers and groups in the same
        /// order.
        /// </summary>
        private void GetSpeakerList(SSRConnection sender, SSRGetSpeakerListMessage msg)
        {
            SSRGetSpeakerListReplyMessage replymsg = new SSRGetSpeakerListReplyMessage();
            replymsg.ReplyID = msg.RequestID;
            var speakers = BuildSpeakerDictionary();
            replymsg.Speakers = speakers;
            sender.SendMessage(replymsg);
        }

        /// <summary>
        /// Searches AllSpeakers only, not groups, using the same local-identifier substitution as
        /// BuildSpeakerListEntry. String.Equals is ordinal and case-sensitive, and a null requested
        /// identifier never matches. On the first match it replies and returns. If nothing matches,
        /// the same reply type carries error 400.
        /// </summary>
        private void GetSpeaker(SSRConnection sender, SSRGetSpeakerMessage msg)
        {
            SSRGetSpeakerReplyMessage replymsg = new SSRGetSpeakerReplyMessage();
            replymsg.ReplyID = msg.RequestID;
            string longIdentifier = msg.LongIdentifier;

            var speakers = _cabinet.AllSpeakers;
            foreach (var s in speakers)
            {
                try
                {
                    string speakerLongIdentifier = "";
                    if (s.SpeakerType == AudioDestinationType.Local)
                    {
                        speakerLongIdentifier = LocalSpeaker.kIdentifier;
                    }
                    else
                    {
                        speakerLongIdentifier = s.Identifier;
                    }
                    if (speakerLongIdentifier.Equals(longIdentifier))
                    {

                        SSRSpeakerDictionary d = BuildSpeakerListEntry(s);

                        replymsg.Speaker = d;
                        sender.SendMessage(replymsg);
                        return;
                    }
                }
                catch (Exception)
                {
                    Logger.Write("Speaker disappeared while searching speaker list.");
                }
            }
            replymsg.ErrorCode = 400;
            replymsg.ErrorExplanation = "No speaker found with the specified identifier.";
            sender.SendMessage(replymsg);

        }

        /// <summary>
        /// Passes the identifier and type straight to the source interface. Its boolean result
        /// becomes Success, and an error text is added only on failure.
        /// </summary>
        private void SelectSource(SSRConnection sender, SSRSelectSourceMessage msg)
        {
            SSRSelectSourceReplyMessage replymsg = new SSRSelectSourceReplyMessage();
            replymsg.ReplyID = msg.RequestID;
            var identifier = msg.Identifier;
            var sourcetype = msg.Type;
            bool result = _sourceInterface.SetAudioSource(identifier, sourcetype);
            replymsg.Success = result;
            if (!result)
            {
                replymsg.ErrorMessage = String.Format("Unable to set {0} as audio source.",identifier);
            }
            sender.SendMessage(replymsg);
        }

        /// <summary>
        /// Success starts false and becomes true only on a match, and the first matching speaker
        /// wins because of the break. There is no per-speaker try here, so an exception while
        /// reading a speaker or setting its volume aborts the loop and turns into the dispatcher's
        /// 500 reply.
        /// </summary>
        private void SetSpeakerVolume(SSRConnection sender, SSRSetSpeakerVolumeMessage msg)
        {
            SSRSetSpeakerVolumeReplyMessage replymsg = new SSRSetSpeakerVolumeReplyMessage();
            replymsg.ReplyID = msg.RequestID;
            replymsg.Success = false;
            
            string longIdentifier = msg.LongIdentifier;

            var speakers = _cabinet.AllSpeakers;
            foreach (var s in speakers)
            {
                
                string speakerLongIdentifier = "";
                if (s.SpeakerType == AudioDestinationType.Local)
                {
                    speakerLongIdentifier = LocalSpeaker.kIdentifier;
                }
                else
                {
                    speakerLongIdentifier = s.Identifier;
                }
                if (speakerLongIdentifier.Equals(longIdentifier))
                {
                    s.Volume = msg.Volume.Value;
                    replymsg.Success = true;
                    break;
                }
            }
            if (replymsg.Success != true)
            {
                // Only this not-found case gets an error text. A thrown exception never reaches
                // this line.
                replymsg.ErrorMessage = String.Format("Unable to set volume on {0}, speaker not found.", longIdentifier);
            }
            sender.SendMessage(replymsg);
            
        }


        /// <summary>
        /// Icons default to 64 when the request gives no size. Only the four known keys are copied
        /// into the reply. Unknown keys are ignored, and a missing key leaves its property unset.
        /// </summary>
        private void GetSourceList(SSRConnection sender, SSRGetSourceListMessage msg)
        {
            SSRGetSourceListReplyMessage replymsg = new SSRGetSourceListReplyMessage();
            replymsg.ReplyID = msg.RequestID;
            int desiredsize = 64;
            if (msg.IconSize.HasValue)
            {
                desiredsize = msg.IconSize.Value;
            }

            var sources = _sourceInterface.GetAvailableSources(desiredsize);
            foreach (var key in sources.Keys)
            {
                switch (key)
                {
                    case "recentApplications":
                        replymsg.RecentApplications = sources[key];
                        break;
                    case "runningApplications":
                        replymsg.RunningApplications = sources[key];
                        break;
                    case "audioDevices":
                        replymsg.AudioDevices = sources[key];
                        break;
                    case "systemAudio":
                        replymsg.SystemAudio = sources[key];
                        break;
                }
            }

            sender.SendMessage(replymsg);

        }


        void FixSourceImages(int requestedSize, List<SSRSourceDictionary> sources)
        {
        }


        /// <summary>
        /// Each credential is checked only when it is present and non-empty, and its result is set
        /// only in that case. A request carrying both gets both results, and a request carrying
        /// neither gets a reply with neither set.
        /// </summary>
        private void Authenticate(SSRConnection sender, SSRAuthenticateMessage msg)
        {
            SSRAuthenticateReplyMessage replymsg = new SSRAuthenticateReplyMessage();
            replymsg.ReplyID = msg.RequestID;
            if ((msg.DACPID != null) && !msg.DACPID.Equals(""))
            {
                bool dacpresult = sender.AuthenticateWithDACP(_cabinet.DACPID, msg.DACPID);
                replymsg.DACPSuccess = dacpresult;
            }

            if ((msg.Password != null) && !msg.Password.Equals(""))
            {
                bool pwresult = sender.AuthenticateWithPassword(_ssrPassword, msg.Password);
                replymsg.PasswordSuccess = pwresult;
            }
            sender.SendMessage(replymsg);
        }

        /// <summary>
        /// The nonce is produced by the connection itself, and this method only relays it.
        /// </summary>
        private void AuthenticationNonce(SSRConnection sender, SSRAuthenticationNonceMessage msg)
        {
            SSRAuthenticationNonceReplyMessage replymsg = new SSRAuthenticationNonceReplyMessage();
            replymsg.ReplyID = msg.RequestID;
            string nonce = sender.GenerateAuthenticationNonce();
            replymsg.Nonce = nonce;
            sender.SendMessage(replymsg);
        }

        /// <summary>
        /// The "ssr" protocol entry is always present. It lists the three commands only when the
        /// metadata provider supports remote control; otherwise it is an empty protocol dictionary.
        /// </summary>
        private void GetRemoteCommandCapabilities(SSRConnection sender, SSRGetRemoteCommandCapabilitiesMessage msg)
        {
            SSRGetRemoteCommandCapabilitiesReply replymsg = new SSRGetRemoteCommandCapabilitiesReply();
            replymsg.ReplyID = msg.RequestID;

            SSRProtocolDictionary protocols = new SSRProtocolDictionary();
            

            if (_cabinet.MetadataProvider.SupportsRemoteControl)
            {
                List<string> commands = new List<string>(new string[] { "PlayPause", "NextTrack", "PreviousTrack" });
                protocols.Commands = commands;
            }
            replymsg.Protocol["ssr"] = protocols;
            sender.SendMessage(replymsg);
        }


        /// <summary>
        /// SourceDefaults is filled only when the shared manager reports IsAllgood; any other state
        /// sends an empty reply. Both strings are UTF-8 encoded and then Base64 encoded as given,
        /// and NeedsUpdate is fixed at false.
        /// </summary>
        private void SynchronizeSourceDefaults(SSRConnection sender, SSRSynchronizeSourceDefaultsMessage msg)
        {
            SSRSynchronizeSourceDefaultsReplyMessage replymsg = new SSRSynchronizeSourceDefaultsReplyMessage();
            replymsg.ReplyID = msg.RequestID;

            SymeZa.Neurotransmitter.DefaultsManager dm = SymeZa.Neurotransmitter.DefaultsManager.SharedManager;
            
            SymeZa.Neurotransmitter.SignalWellformedness sw = dm.SignalWellFormedness();

            if (sw == SymeZa.Neurotransmitter.SignalWellformedness.IsAllgood)
            {
                string defaultNames = SymeZa.Neurotransmitter.DefaultsManager.SharedManager.Message;
                byte[] defaultNamesB = System.Text.Encoding.UTF8.GetBytes(defaultNames);

                string defaultValues = SymeZa.Neurotransmitter.DefaultsManager.SharedManager.Key;
                byte[] defaultValuesB = System.Text.Encoding.UTF8.GetBytes(defaultValues);

                replymsg.SourceDefaults.Add("DefaultNames", Convert.ToBase64String(defaultNamesB));
                replymsg.SourceDefaults.Add("DefaultValues", Convert.ToBase64String(defaultValuesB));
                replymsg.SourceDefaults.Add("NeedsUpdate", false);
            }

            sender.SendMessage(replymsg);

        }

        /// <summary>
        /// Either password or DACP authentication is enough. Without one, the reply is error 402
        /// and the command is never passed on. Success mirrors the source interface's boolean
        /// result.
        /// </summary>
        private void ExecuteRemoteCommand(SSRConnection sender, SSRRemoteCommandMessage msg)
        {
            bool result = false;

            if (!sender.IsAuthenticatedWithMethod(SSRAuthenticationMethod.Password) && !sender.IsAuthenticatedWithMethod(SSRAuthenticationMethod.DACP))
            {
                SSRErrorReplyMessage resultmsg = new SSRErrorReplyMessage();
                resultmsg.ReplyID = msg.RequestID;
                resultmsg.ErrorCode = 402;
                resultmsg.ErrorExplanation = "Unauthorized";
                sender.SendMessage(resultmsg);
                return;
            }

            result = _sourceInterface.ExecuteRemoteCommand(msg.CommandName.Value);
            SSRRemoteCommandReplyMessage replymsg = new SSRRemoteCommandReplyMessage();
            replymsg.ReplyID = msg.RequestID;
            replymsg.Success = result;
            if (!result)
            {
                replymsg.ErrorMessage = "Bad remote command.";
            }
            sender.SendMessage(replymsg);
        }

        /// <summary>
        /// A non-null long identifier takes priority, even if the lookup finds nothing. The network
        /// ID is tried only when the long identifier is null, not when it is empty. If both are
        /// null, the result is null.
        /// </summary>
        private Speaker GetBestSpeakerForIdentifier(string longIdentifier, string identifier)
        {
            Speaker s = null;
            if (longIdentifier != null)
            {
                s = _cabinet.RemoteSpeakerForLongName(longIdentifier);
            }
            else if (identifier != null)
            {
                s = _cabinet.RemoteSpeakerForNetworkID(identifier);
            }

            return s;
        }

        /// <summary>
        /// When a password is configured, only DACP authentication passes this check. Password
        /// authentication alone gets 401, and without a configured password there is no check at
        /// all. The reply is deferred: the handlers are attached before Connect, so they also catch
        /// a state change raised during Connect itself.
        /// </summary>
        private void ConnectToSpeaker(SSRConnection sender, SSRConnectToSpeakerMessage msg)
        {
            string requestID = msg.RequestID;
            if ((_ssrPassword != null) && !sender.IsAuthenticatedWithMethod(SSRAuthenticationMethod.DACP))
            {
                SSRErrorReplyMessage resultmsg = new SSRErrorReplyMessage();
                resultmsg.ReplyID = requestID;
                resultmsg.ErrorCode = 401;
                resultmsg.ErrorExplanation = "Unauthorized";
                sender.SendMessage(resultmsg);
                return;
            }
            Speaker rs = GetBestSpeakerForIdentifier(msg.LongIdentifier, msg.Identifier);

            if (rs == null)
            {
                SSRConnectToSpeakerReplyMessage smsg = new SSRConnectToSpeakerReplyMessage();
                smsg.ReplyID = requestID;
                smsg.Success = false;
                smsg.ErrorMessage = "Unknown speaker identifier.";
                sender.SendMessage(smsg);
            }
            else
            {
                // Declared as null first so the lambda can refer to itself when it unsubscribes.
                EventHandler<ConnectionStateDidChangeEventArgs> changeHandler = null;
                changeHandler =
                    (s, e) =>
                    {
                        // Intermediate states are ignored, so the success reply is sent only once
                        // the speaker reaches Connected.
                        if (e.State == ConnectionState.Connected)
                        {
                            SSRConnectToSpeakerReplyMessage smsg = new SSRConnectToSpeakerReplyMessage();
                            smsg.ReplyID = requestID;
                            smsg.Success = true;
                            sender.SendMessage(smsg);
                            rs.SpeakerStateDidChange -= changeHandler;
                        }
                    };

                // Replies with the exception text and Success false, then detaches itself. The
                // speaker's error event decides whether this fires.
                EventHandler<SpeakerDidReceiveErrorEventArgs> errorHandler = null;
                errorHandler =
                    (s, e) =>
                    {
                        Logger.Write("Couldn't connect speaker via SSR: {0}",e.Exception);
                        SSRConnectToSpeakerReplyMessage smsg = new SSRConnectToSpeakerReplyMessage();
                        smsg.ReplyID = requestID;
                        smsg.ErrorMessage = e.Exception.Message;
                        smsg.Success = false;
                        sender.SendMessage(smsg);
                        rs.SpeakerDidReceiveError -= errorHandler;
                    };
                rs.SpeakerStateDidChange += changeHandler;
                rs.SpeakerDidReceiveError += errorHandler;
                rs.Connect(true);
            }
        }

        /// <summary>
        /// True only when a speaker resolves from the identifiers and _ssrEnabled is set. No
        /// authentication is checked here.
        /// </summary>
        private void CanConnectToSpeaker(SSRConnection sender, SSRCanConnectToSpeakerMessage msg)
        {
            SSRCanConnectToSpeakerReplyMessage replymsg = new SSRCanConnectToSpeakerReplyMessage();
            replymsg.ReplyID = msg.RequestID;
            Speaker rs = GetBestSpeakerForIdentifier(msg.LongIdentifier, msg.Identifier);

            if ((rs != null) && _ssrEnabled)
            {
                replymsg.CanConnect = true;
            }
            else
            {
                replymsg.CanConnect = false;
            }
            sender.SendMessage(replymsg);
        }

        /// <summary>
        /// The lookup runs before the authentication check, so an unknown speaker gets a plain
        /// Success false reply whether or not the connection is authenticated. A known speaker
        /// without authentication gets error 402.
        /// </summary>
        private void DisconnectSpeaker(SSRConnection sender, SSRDisconnectSpeakerMessage msg)
        {
            Speaker rs = GetBestSpeakerForIdentifier(msg.LongIdentifier, msg.Identifier);
            string requestID = msg.RequestID;
            if (rs == null)
            {
                SSRDisconnectSpeakerReplyMessage smsg = new SSRDisconnectSpeakerReplyMessage();
                smsg.ReplyID = requestID;
                smsg.Success = false;
                sender.SendMessage(smsg);
                return;
            }

            if (!sender.IsAuthenticatedWithMethod(SSRAuthenticationMethod.Password) && !sender.IsAuthenticatedWithMethod(SSRAuthenticationMethod.DACP))
            {
                SSRErrorReplyMessage resultmsg = new SSRErrorReplyMessage();
                resultmsg.ReplyID = requestID;
                resultmsg.ErrorCode = 402;
                resultmsg.ErrorExplanation = "Unauthorized";
                sender.SendMessage(resultmsg);
                return;
            }
            // The success reply waits for the Disconnected state, mirroring the deferred reply in
            // ConnectToSpeaker.
            EventHandler<ConnectionStateDidChangeEventArgs> changeHandler = null;
            changeHandler =
                (s, e) =>
                {
                    if (e.State == ConnectionState.Disconnected)
                    {
                        SSRDisconnectSpeakerReplyMessage smsg = new SSRDisconnectSpeakerReplyMessage();
                        smsg.ReplyID = requestID;
                        smsg.Success = true;
                        sender.SendMessage(smsg);
                        rs.SpeakerStateDidChange -= changeHandler;
                    }
                };

            // On a speaker error the reply is Success false without an error text, unlike the
            // connect path.
            EventHandler<SpeakerDidReceiveErrorEventArgs> errorHandler = null;
            errorHandler =
                (s, e) =>
                {
                    Logger.Write("Couldn't disconnect speaker via SSR: {0}",e.Exception);
                    SSRDisconnectSpeakerReplyMessage smsg = new SSRDisconnectSpeakerReplyMessage();
                    smsg.ReplyID = requestID;
                    smsg.Success = false;
                    sender.SendMessage(smsg);
                    rs.SpeakerDidReceiveError -= errorHandler;
                };
            rs.SpeakerStateDidChange += changeHandler;
            rs.SpeakerDidReceiveError += errorHandler;
            rs.Disconnect();
        }

        /// <summary>
        /// Only keys present in RequestedData are filled, and a null provider value leaves its
        /// field unset. Convert.ToBase64String throws on null input, so a null MachineImage, or a
        /// null AlbumArt with no machine image, ends as the dispatcher's 500 reply.
        /// </summary>
        private void GetSourceMetadata(SSRConnection sender, SSRGetSourceMetadataMessage msg)
        {
            lock (_metadataLock)
            {
                SSRGetSourceMetadataReplyMessage replymsg = new SSRGetSourceMetadataReplyMessage();
                replymsg.ReplyID = msg.RequestID;
                SSRMetadataDictionary metadata = new SSRMetadataDictionary();
                var keys = msg.RequestedData;
                if (keys.ContainsKey("bundleid"))
                {
                    string sourceName = _cabinet.MetadataProvider.SourceID;
                    if (sourceName != null)
                    {
                        // Built only when the provider reports a non-null SourceID. The SourceID
                        // becomes the final segment of the fixed prefix.
                        metadata.BundleID = String.Format("com.symeza.slipstreamreamote.windowsexecutable.{0}",
                                                          sourceName);
                    }
                }
                if (keys.ContainsKey("machineIcon"))
                {
                    var im = new BitmapImage();
                    im.BeginInit();
                    // OnLoad caching makes EndInit read the whole resource, so the image is
                    // complete before it is converted to Base64.
                    im.UriSource = new Uri("pack://application:,,,/SymeZa.AirTunes;component/Resources/windows-64.png");
                    im.CacheOption = BitmapCacheOption.OnLoad;
                    im.EndInit();
                    metadata.MachineIcon = ImageConverter.Base64StringFromBitmapImage(im);
                }
                if (keys.ContainsKey("machineIconAndScreenshot"))
                {
                    var byteArray = _cabinet.MetadataProvider.MachineImage;
                    metadata.MachineIconAndScreenshot = Convert.ToBase64String(byteArray);
                }


                if (keys.ContainsKey("title"))
                {
                    string title = _cabinet.MetadataProvider.Title;
                    if (title != null)
                    {
                        metadata.Title = title;
                    }
                }

                if (keys.ContainsKey("album"))
                {
                    string album = _cabinet.MetadataProvider.Album;
                    if (album != null)
                    {
                        metadata.Album = album;
                    }
                }

                if (keys.ContainsKey("artist"))
                {
                    string artist = _cabinet.MetadataProvider.Artist;
                    if (artist != null)
                    {
                        metadata.Artist = artist;
                    }
                }

                if (keys.ContainsKey("machineName"))
                {
                    string machinename = sender.LocalMachineName;
                    if (machinename != null)
                    {
                        metadata.MachineName = machinename;
                    }
                }

                if (keys.ContainsKey("machineModel"))
                {
                    // A fixed value, independent of the host.
                    metadata.MachineModel = "com.microsoft.win32";
                }

                if (keys.ContainsKey("remoteControlAvailable"))
                {
                    // True only when remote control is allowed here and the current source
                    // supports it.
                    metadata.RemoteControlAvailable = _allowSSRRemoteControl && _cabinet.MetadataProvider.SupportsRemoteControl;
                }

                if (keys.ContainsKey("icon"))
                {
                    // The requested size defaults to 32. Example: a size of 16 with a non-null
                    // SourceIcon sends that small icon, while a size of 48 sends
                    // GetSourceImage(48). GetSourceImage is called even when the small icon ends
                    // up being used, and an empty or missing image is sent as "".
                    int? icon = msg.GetIntForKey("icon");
                    if (icon == null)
                    {
                        icon = 32;
                    }
                    var iconBytes = _cabinet.MetadataProvider.GetSourceImage((int)icon);
                    var iconBytes16 = _cabinet.MetadataProvider.SourceIcon;
                    if (((int)icon <= 16) && (iconBytes16 != null))
                    {
                        if ((iconBytes16 == null) || (iconBytes16.Length == 0))
                        {
                            metadata.Icon = "";
                        }
                        else
                        {
                            metadata.Icon = Convert.ToBase64String(iconBytes16);
                        }
                    }
                    else if (iconBytes != null)
                    {
                        if ((iconBytes == null) || (iconBytes.Length == 0))
                        {
                            metadata.Icon = "";
                        }
                        else
                        {
                            metadata.Icon = Convert.ToBase64String(iconBytes);
                        }
                    }
                    else
                    {
                        metadata.Icon = "";
                    }
                }
                if (keys.ContainsKey("albumArt"))
                {
                    // Falls back to the machine image when the provider has no album art.
                    var albumArt = _cabinet.MetadataProvider.AlbumArt;
                    if (albumArt == null)
                    {
                        albumArt = _cabinet.MetadataProvider.MachineImage;
                    }
                    metadata.AlbumArt = Convert.ToBase64String(albumArt);

                }
                if (keys.ContainsKey("sourceName"))
                {
                    string sourceName = _cabinet.MetadataProvider.SourceName;
                    if (sourceName != null)
                    {
                        metadata.SourceName = sourceName;
                    }
                }

                if (keys.ContainsKey("trackMetadataAvailable"))
                {
                    // Passed through from the provider as is.
                    metadata.TrackMetadataAvailable = _cabinet.MetadataProvider.ProvidesTrackMetadata;
                }

                replymsg.Metadata = metadata;
                sender.SendMessage(replymsg);
            }
        }

        /// <summary>
        /// Every request gets the same 404 "No DACP Port" reply.
        /// </summary>
        private void GetDACPPort(SSRConnection sender, SSRGetDACPPortMessage message)
        {
            SSRGetDACPPortReplyMessage replymsg = new SSRGetDACPPortReplyMessage();
            replymsg.ReplyID = message.RequestID;
            replymsg.ErrorCode = 404;
            replymsg.ErrorExplanation = "No DACP Port";
            sender.SendMessage(replymsg);
        }

        /// <summary>
        /// The increment and its string copy happen under one lock, so concurrent callers get
        /// distinct values. For example, the first two calls return "1" and "2". Once the lock
        /// field is nulled by dispose, every call returns "0".
        /// </summary>
        private String GetNextMessageID()
        {
            string result;
            if (_msgIDLock != null)
            {
                lock (_msgIDLock)
                {
                    _lastMessageID++;
                    result = _lastMessageID.ToString();
                }
            }
            else
            {
                return "0";
            }

            return result;
        }


        /// <summary>
        /// After Dispose nulls _cabinet, provider updates are no longer forwarded.
        /// </summary>
        void MetadataProvider_MetadataDidUpdate(object sender, EventArgs e)
        {
            if (_cabinet != null)
            {
                NotifyMetadataChanged();
            }
        }

        /// <summary>
        /// Goes only to subscribed connections and carries both flags, so one message reports both
        /// settings.
        /// </summary>
        private void NotifyRemoteControlChanged()
        {
            SSRRemoteControlChangedRequestMessage msg = new SSRRemoteControlChangedRequestMessage();
            msg.CanRemoteControl = RemoteControlEnabled;
            msg.CanConnect = SSREnabled;
            _ssrServer.SendMessageToSubscribedConnections(msg);
        }

        /// <summary>
        /// Carries no metadata. Clients obtain the new values through GetSourceMetadata, and the
        /// message goes to every connection, subscribed or not.
        /// </summary>
        private void NotifyMetadataChanged()
        {
            SSRSourceMetadataChangedMessage msg = new SSRSourceMetadataChangedMessage();
            _ssrServer.SendMessageToAllConnections(msg);
        }

        /// <summary>
        /// Builds two parallel lists, MAC addresses and long identifiers, from every non-local
        /// speaker. A speaker that throws while being read is logged and skipped. No RequestID is
        /// set here, and the message goes to all connections.
        /// </summary>
        public void NotifySpeakerStateChanged()
        {
 
            SSRSpeakerStateChangedMessage m = new SSRSpeakerStateChangedMessage();
            List<string> macaddrs = new List<string>();
            List<string> identifiers = new List<string>();
            var speakers= _cabinet.AllSpeakers;
            foreach (Speaker s in speakers)
            {
                try
                {
                    if (s.SpeakerType != AudioDestinationType.Local)
                    {
                        macaddrs.Add(s.MacAddress);
                        identifiers.Add(s.Identifier);
                    }
                }
                catch (Exception)
                {
                    Logger.Write("Speaker disappeared during state change.");
                }
            }
            m.Identifiers.AddRange(macaddrs.ToArray());
            m.LongIdentifiers.AddRange(identifiers.ToArray());

            _ssrServer.SendMessageToAllConnections(m);
        }


        #region IDisposable Members

        /// <summary>
        /// Managed cleanup runs before the server is stopped and disposed. Suppressing finalization
        /// keeps the finalizer from repeating the native cleanup.
        /// </summary>
        public void Dispose()
        {
            CleanUpManagedResources();
            CleanUpNativeResources();
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Clears references only. Afterwards GetNextMessageID returns "0" and metadata updates are
        /// no longer forwarded.
        /// </summary>
        protected virtual void CleanUpManagedResources()
        {
            _cabinet = null;
            _msgIDLock = null;
            _ssrInstanceID = null;
            _ssrPassword = null;
        }

        /// <summary>
        /// _ssrServer is not set to null here, so the server object is still referenced after it is
        /// disposed.
        /// </summary>
        protected virtual void CleanUpNativeResources()
        {
            if (_ssrServer != null)
            {
                _ssrServer.StopServer();
                _ssrServer.Dispose();
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, and performs only the native cleanup, stopping
        /// and disposing the server.
        /// </summary>
        ~SSRController()
        {
            CleanUpNativeResources();
        }
    }
}
