/*
 * Wraps one SSRConnection to a remote and keeps a local model of it: its speakers, audio sources,
 * now-playing metadata, and what it allows (reverse connect, remote control, transport commands).
 * Requests that need an answer are registered by message ID together with a callback, and
 * ssrConnection_MessageReceived routes each reply to that callback. Messages it cannot match to a
 * request are treated as notifications: they update the caches and raise this class's events. A
 * reply with error 402 sends an authenticate request carrying DACPID. The parked request is resent
 * once that succeeds. Subscribe and GetSourceMetadata are the usual starting calls, and metadata
 * replies can chain into a capability query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using SymeZa.AirfoilSpeakers;
using SymeZa.SlipstreamRemote;
using SymeZa;
using System.Windows;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SymeZa.AirfoilSpeakers
{
	/// <summary>
	/// Shared state is the reply-callback map, the pending-authentication map and the speaker map,
	/// each locked on its own object. Events are raised synchronously from the message handler's
	/// call chain.
	/// </summary>
	public class SSRSource : IDisposable
	{
    public event EventHandler<EventArgs> ConnectabilityChanged;
    public event EventHandler<EventArgs> RemoteControlabilityChanged;
    public event EventHandler<EventArgs> RemoteCapabilitiesChanged;
    public event EventHandler<EventArgs> MetadataChanged;
    public event EventHandler<EventArgs> RemoteSpeakerListChanged;
    public event EventHandler<EventArgs> SourceListChanged;
    public event EventHandler<RemoteSpeakerEventArgs> VolumeChanged;
    public event EventHandler<RemoteSpeakerEventArgs> PasswordChanged;
    public event EventHandler<RemoteSpeakerEventArgs> ConnectivityChanged;
    
    /// <summary>
    /// Pairs a request with its reply callback, so a request rejected for authentication can be
    /// sent again with the same callback.
    /// </summary>
    private struct SSRMessagePayload
    {
			public SSRRequestMessage originalMessage;
      public SSRResultCallback responseCallBack;
    }
		
    private delegate void SSRResultCallback(SSRMessage message);
		
    /// <summary>
    /// Read from the connection on every access, so the version gates in CanRemoteControl and
    /// CanChangeSource follow whatever the connection reports.
    /// </summary>
    internal SSRProtocolVersion ProtocolVersion 
		{
				get {return _ssrConnection.ProtocolVersion;}
		}
    private const int kSSRMessageTimeout = 10000;
    
    /// <summary>
    /// Guards only _currentRequestID in GetNextRequestID.
    /// </summary>
    private object _requestIDDummyLock = new object();
    
    /// <summary>
    /// Placeholder sizes; the constructor replaces both with DPI-scaled values before any request
    /// uses them.
    /// </summary>
    private int _smallImageSize = 24;
    private int _largeImageSize = 64;

    private SSRConnection _ssrConnection;
    private IEventAggregator _eventAggregator = null;
    
    /// <summary>
    /// Sent as the DACP ID in every SSRAuthenticateMessage built by Authenticate.
    /// </summary>
    private string _DACPID = "";
    /// <summary>
    /// The DACP ID that Remote's iTunes Remote will identify themself with
    /// </summary>
    public string DACPID
    {
      get { return _DACPID; }
      set { _DACPID = value; }
    }
    
    // Map requestIDs to a callback which is called when we receive a reply to the message
    // with a matching request ID
    private Dictionary<string, SSRMessagePayload> _responseCallbacks;
    
    // Store messages sent to a Remote which requires authentication
    private Dictionary<string, SSRMessagePayload> _pendingAuthentication;
    
    /// <summary>
    /// Starts at zero, so the first request ID handed out is "0".
    /// </summary>
    private int _currentRequestID;
    
    // Remote's Connection ID
    private Guid _ssrClientID = Guid.Empty;
    /// <summary>
    /// Returns the connection's client ID, not the _ssrClientID field.
    /// </summary>
    public Guid SSRClientID
    {
      get { return _ssrConnection.SSRClientID; }
    }

    // our NetworkID
    public string LocalNetworkID
    {
      get { return _ssrConnection.LocalNetworkID; }
    }
    
    public string LongIdentifier
    {
      get { return _ssrConnection.LongIdentifier; }
    }

    // Remote's NetworkID
    public string RemoteNetworkID
    {
      get { return _ssrConnection.RemoteNetworkID; }
    }
    
    public string RemoteAddress
    {
      get { return _ssrConnection.RemoteAddress; }
    }
    
    // Note whether or not Remote supports Connecting via SSRConnectToSpeakerMessage
    private bool _canReverseConnect;
    public bool CanReverseConnect
    {
      get { return _canReverseConnect; }
    }
    
    private bool _canRemoteControl;
		/// <summary>
		/// Protocol 1.0 through 1.4 never allows remote control, whatever the remote reported. For
		/// example, 1.4 gives false, while 1.5 or any 2.x returns the stored flag.
		/// </summary>
		public bool CanRemoteControl
		{
			get
			{
				if( ProtocolVersion.MajorVersion == 1 && ProtocolVersion.MinorVersion < 5)
					return false;
				
				return _canRemoteControl;
			}
		}
		
		/// <summary>
		/// Uses the same version gate and the same flag as CanRemoteControl, so source switching is
		/// offered exactly when remote control is.
		/// </summary>
		public bool CanChangeSource
		{
			get
			{
				if( ProtocolVersion.MajorVersion == 1 && ProtocolVersion.MinorVersion < 5)
					return false;
				
				return _canRemoteControl;
			}
		}
		
    private List<string> _remoteCommands = null;
    /// <summary>
    /// Needs both a capability list and the remote-control flag. Commands are matched by their
    /// string names from the capability reply, and enum values without a mapping return false.
    /// </summary>
    public bool SupportsRemoteCommand(SSRRemoteCommand command)
    {
      if ((_remoteCommands == null) || (!_canRemoteControl))
      {
        return false;
      }
      
      switch (command)
      {
        case SSRRemoteCommand.PlayPause: return _remoteCommands.Contains("PlayPause");
        case SSRRemoteCommand.NextTrack: return _remoteCommands.Contains("NextTrack");
        case SSRRemoteCommand.PreviousTrack: return _remoteCommands.Contains("PreviousTrack");
        default: return false;
      }
    }
    
    private Dictionary<string, SSRSpeakerDictionary> _remoteSpeakers = new Dictionary<string, SSRSpeakerDictionary>();
    private readonly object _remoteSpeakersLock = new object();
    /// <summary>
    /// Copies the values into a new array under the lock, so callers can enumerate it while
    /// notifications add or remove speakers. The speaker objects themselves are shared, not copied.
    /// </summary>
    internal SSRSpeakerDictionary[] RemoteSpeakers
    {
      get
      {
        lock (_remoteSpeakersLock)
        {
          return _remoteSpeakers.Values.ToArray();
        }
      }
    }
    
    private Dictionary<RemoteSourceType, List<SSRSourceDictionary>> _remoteSources = new Dictionary<RemoteSourceType, List<SSRSourceDictionary>>();
    /// <summary>
    /// Exposes the live dictionary without locking. GetSourceListCallBack replaces the list for
    /// each source type in place.
    /// </summary>
    internal Dictionary<RemoteSourceType, List<SSRSourceDictionary>> RemoteSources { get { return _remoteSources; } }
    
    private SSRMetadataDictionary _metadata = new SSRMetadataDictionary();
    /// <summary>
    /// Replaced wholesale by GetSourceMetadataCallback, so a reference taken earlier keeps the old
    /// metadata.
    /// </summary>
    internal SSRMetadataDictionary Metadata { get { return _metadata; } }

    private Settings _appSettings;
    
    internal SSRSource(SSRConnection theConnection, Settings appSettings, IEventAggregator eventAggregator)
    {
      _appSettings = appSettings;
      _eventAggregator = eventAggregator;
      
      // The cast truncates. At scale factor 1.25 the small size is 20 and the large is 80; at 1.5
      // they are 24 and 96.
      _smallImageSize = (int)(16 * ScaleFactor.GetScaleFactor());
      _largeImageSize = (int)(64 * ScaleFactor.GetScaleFactor());
      
      _responseCallbacks = new Dictionary<string, SSRMessagePayload>();
      _pendingAuthentication = new Dictionary<string, SSRMessagePayload>();
      
			_remoteSpeakers = new Dictionary<string, SSRSpeakerDictionary>();
      _remoteSources = new Dictionary<RemoteSourceType, List<SSRSourceDictionary>>();
      _remoteCommands = new List<string>();
      _metadata = new SSRMetadataDictionary();
      
      _ssrConnection = theConnection;
      // The handler is attached last, after every collection exists, so a message arriving right
      // away finds initialized state.
      _ssrConnection.MessageReceived += new MessageReceivedHandler(ssrConnection_MessageReceived);
    }
    
    /// <summary>
    /// Only closes the connection; the cached speakers, sources and metadata are left as they were.
    /// </summary>
    internal void Disconnect()
    {
      if (_ssrConnection != null)
      {
        _ssrConnection.Disconnect();
      }
    }
    
    #region Message Handling
    /// <summary>
    /// Registers no callback. A reply to such a request is not matched in the dispatcher and is
    /// logged as unexpected unless its type is a notification. A 402 reply to it therefore never
    /// starts authentication.
    /// </summary>
    private void SendMessage(SSRRequestMessage message)
    {
			_ssrConnection.SendMessage(message);
    }
    
    /// <summary>
    /// The callback is registered before sending so a fast reply can find it. Dictionary.Add throws
    /// on a duplicate message ID, and the public callers catch and log that.
    /// </summary>
    private void SendMessage(SSRRequestMessage message, SSRResultCallback callback)
    {
			var tempPayload = new SSRMessagePayload();
			
			tempPayload.originalMessage = message;
			tempPayload.responseCallBack = callback;
			
      lock (_responseCallbacks)
      {
        _responseCallbacks.Add(message.MessageID, tempPayload);
      }
      
		  _ssrConnection.SendMessage(message);
    }
    
    /// <summary>
    /// Replies are checked first, by message ID. Everything else is dispatched by runtime type.
    /// Every exception is logged here and not passed back to the connection.
    /// </summary>
    private void ssrConnection_MessageReceived(SSRConnection sender, SSRMessageEventArgs e)
    {
      try
      {
        if ((e.Message.MessageID != null) && (_responseCallbacks.ContainsKey(e.Message.MessageID)))
        {
          var tempResponsePayload = new SSRMessagePayload();
          
          lock (_responseCallbacks)
          {
            tempResponsePayload = _responseCallbacks[e.Message.MessageID];
          }
  
          // The payload goes to Authenticate so it can be resent once the remote accepts our DACP
          // ID.
          if (e.Message.ErrorCode == 402)
          {
            // Remote requires authentication; store original request while authenticating
            Authenticate(tempResponsePayload);
            return;
          }
          
          lock (_responseCallbacks)
          {
            _responseCallbacks.Remove(e.Message.MessageID);
          }

          // Invoked after the lock is released, so a callback may send further requests, which
          // take the same lock.
          tempResponsePayload.responseCallBack(e.Message);
          return;
        }
  
        // See if the message is a notification
        if (e.Message is SSRSourceMetadataChangedMessage) 
        { 
          GetSourceMetadata(); 
        }
        else if (e.Message is SSRSpeakerConnectedChangedMessage) 
        { 
          SpeakerConnectedChanged((SSRSpeakerConnectedChangedMessage)e.Message); 
        }
        else if (e.Message is SSRSpeakerPasswordChangedMessage) 
        { 
          SpeakerPasswordChanged((SSRSpeakerPasswordChangedMessage)e.Message); 
        }
        else if (e.Message is SSRSpeakerVolumeChangedMessage) 
        { 
          SpeakerVolumeChanged((SSRSpeakerVolumeChangedMessage)e.Message); 
        }
        else if (e.Message is SSRSpeakerListChangedMessage) 
        { 
          SpeakerListChanged((SSRSpeakerListChangedMessage)e.Message); 
        }
        else if (e.Message is SSRRemoteControlChangedRequestMessage)
        {
          RemoteControlChanged((SSRRemoteControlChangedRequestMessage)e.Message);
        }
        else
        {
          Logger.Write("Received message we weren't expecting: {0}", e.Message);
        }
      }
      catch (Exception ex)
      {
        Logger.Write("Error processing SSR message: {0}", ex);
      }
    }
    #endregion
    
    #region Request Handlers
    /// <summary>
    /// Post-increments under the lock, so concurrent callers get distinct IDs "0", "1", "2" and so
    /// on. If taking the lock throws, for example after Dispose has nulled the lock object, the
    /// result is an empty string.
    /// </summary>
    private string GetNextRequestID()
    {
      try
      {
        int tempRequestID;
        
        lock (_requestIDDummyLock)
        {
          tempRequestID = _currentRequestID;
          _currentRequestID++;
        }
        
        return tempRequestID.ToString();
      }
      catch (Exception e)
      {
        Logger.Write("Couldn't get lock for requestID: {0}", e);
        return "";
      }
    }
    
    /// <summary>
    /// Sent without a callback; any resulting change reaches this class only through notifications.
    /// </summary>
    public void SelectSource(SSRSourceDictionary theSource)
    {
			var tempSelectSource = new SSRSelectSourceMessage();
      tempSelectSource.RequestID = GetNextRequestID();
      tempSelectSource.Identifier = theSource.Identifier;
      tempSelectSource.Type = theSource.SourceType;
      
      try
      {
				SendMessage(tempSelectSource);
      }
      catch (Exception e)
      {
        Logger.Write("Error sending SelectSource. {0}", e);
      }
    }

    /// <summary>
    /// The cached volume is not changed here; it is updated when the remote's speakerVolumeChanged
    /// notification arrives.
    /// </summary>
    public void SetSpeakerVolume(SSRSpeakerDictionary theSpeaker, float volume)
    {
			var tempSetSpeakerVolume = new SSRSetSpeakerVolumeMessage();
      tempSetSpeakerVolume.RequestID = GetNextRequestID();
      tempSetSpeakerVolume.LongIdentifier = theSpeaker.LongIdentifier;
      tempSetSpeakerVolume.Volume = volume;
      
      try
      {
        SendMessage(tempSetSpeakerVolume);
      }
      catch (Exception e)
      {
        Logger.Write("Error sending SetSpeakerVolume. {0}", e);
      }
    }

    /// <summary>
    /// Each flag is optional in the message. An absent value keeps the previous setting, yet both
    /// events are raised either way.
    /// </summary>
    private void RemoteControlChanged(SSRRemoteControlChangedRequestMessage message)
    {
      if (message.CanConnect != null)
      {
        _canReverseConnect = (bool)message.CanConnect;
      }

      if (message.CanRemoteControl != null)
      {
        _canRemoteControl = (bool)message.CanRemoteControl;
      }

      NotifyConnectabilityChanged();
      NotifyRemoteControlabilityChanged();
    }

    /// <summary>
    /// A null change type returns without raising an event. AddSpeaker inserts or overwrites by
    /// LongIdentifier. Every other change type is treated as a removal of the listed speakers.
    /// </summary>
    private void SpeakerListChanged(SSRSpeakerListChangedMessage message)
    {
      lock (_remoteSpeakersLock)
      {
				if( message.ChangeType == null )
					return;
				
				switch( (SSRChangeType) message.ChangeType)
				{
					case SSRChangeType.AddSpeaker:
	        // Inserts or overwrites by LongIdentifier, so a speaker sent again replaces its old
	        // dictionary.
	        foreach (SSRSpeakerDictionary tempSpeakerDictionary in message.Speakers)
	        {
	          _remoteSpeakers[tempSpeakerDictionary.LongIdentifier] = tempSpeakerDictionary;
	        }
	        break;
	
					default:
	        foreach (SSRSpeakerDictionary tempSpeakerDictionary in message.Speakers)
	        {
	          // Identifiers not in the map are skipped, so removing an unknown speaker is
	          // harmless.
	          if (_remoteSpeakers.ContainsKey(tempSpeakerDictionary.LongIdentifier))
	          {
	            _remoteSpeakers.Remove(tempSpeakerDictionary.LongIdentifier);
	          }
	        }
	        break;
       }
      }
      
      // Raised after the lock is released, so handlers reading RemoteSpeakers see the finished
      // update.
      NotifySpeakerListChanged();
    }
    
    /// <summary>
    /// An unknown speaker changes nothing and raises no event. A known speaker with a null volume
    /// keeps its old value but still raises VolumeChanged.
    /// </summary>
    private void SpeakerVolumeChanged(SSRSpeakerVolumeChangedMessage message)
    {
      lock (_remoteSpeakersLock)
      {
        if (_remoteSpeakers.ContainsKey(message.LongIdentifier))
        {
          if (message.Volume != null)
          {
            _remoteSpeakers[message.LongIdentifier].Volume = (float)message.Volume;
          }
        }
      }
      // This lookup repeats outside the lock, so a removal in between suppresses the event.
      if (_remoteSpeakers.ContainsKey(message.LongIdentifier))
      {
        NotifyVolumeChanged(_remoteSpeakers[message.LongIdentifier]);
      }
    }
    
    private void SpeakerPasswordChanged(SSRSpeakerPasswordChangedMessage message)
    {
      lock (_remoteSpeakersLock)
      {
        if (_remoteSpeakers.ContainsKey(message.LongIdentifier))
        {
          // A null password flag counts as false, since only an explicit true sets Password.
          if (message.Password == true)
          {
            _remoteSpeakers[message.LongIdentifier].Password = true;
          }
          else
          {
            _remoteSpeakers[message.LongIdentifier].Password = false;
          }
        }
      }
      if (_remoteSpeakers.ContainsKey(message.LongIdentifier))
      {
        NotifyPasswordChanged(_remoteSpeakers[message.LongIdentifier]);
      }
    }
    
    private void SpeakerConnectedChanged(SSRSpeakerConnectedChangedMessage message)
    {
      lock (_remoteSpeakersLock)
      {
        if (_remoteSpeakers.ContainsKey(message.LongIdentifier))
        {
          // As with passwords, a null connected flag marks the speaker as disconnected.
          if (message.Connected == true)
          {
            _remoteSpeakers[message.LongIdentifier].Connected = true;
          }
          else
          {
            _remoteSpeakers[message.LongIdentifier].Connected = false;
          }
        }
      }
      if (_remoteSpeakers.ContainsKey(message.LongIdentifier))
      {
        NotifyConnectivityChanged(_remoteSpeakers[message.LongIdentifier]);
      }
    }

    public void GetSourceList()
    {
			var tempGetSourceList = new SSRGetSourceListMessage();
			
      tempGetSourceList.RequestID = GetNextRequestID();
      // Fixed at 32 and not DPI-scaled, unlike the metadata icon sizes.
      tempGetSourceList.IconSize = 32;
      
      try
      {
				SendMessage(tempGetSourceList, GetSourceListCallBack);
      }
      catch (Exception e)
      {
        Logger.Write("Error sending GetSourceList. {0}", e);
      }
    }
    
    public void GetSourceListCallBack(SSRMessage msg)
    {
    	// The direct cast throws on a reply of another type, and that exception is caught by the
    	// dispatcher. Only a null message reaches the null check.
    	var tempGetSourceList = (SSRGetSourceListReplyMessage)msg;
      if (tempGetSourceList != null)
      {
        try
        {
            // Each source type's list is replaced by the reply's list, including a null one, and
            // no lists are merged.
            _remoteSources[RemoteSourceType.RecentApplication] = tempGetSourceList.RecentApplications;
            _remoteSources[RemoteSourceType.RunningApplication] = tempGetSourceList.RunningApplications;
            _remoteSources[RemoteSourceType.AudioDevice] = tempGetSourceList.AudioDevices;
            _remoteSources[RemoteSourceType.Special] = tempGetSourceList.SpecialApplications;
            _remoteSources[RemoteSourceType.SystemAudio] = tempGetSourceList.SystemAudio;

          NotifySourceListChanged();
        }
        catch (Exception e)
        {
          Logger.Write("Error parsing GetSourceList reply. {0}", e);
        }
      }
    }

    public void Subscribe()
    {
			var tempSubscribe = new SSRSubscribeMessage();
			
      tempSubscribe.RequestID = GetNextRequestID();
      // These names select which notifications the remote pushes; the dispatcher handles the
      // matching message types.
      tempSubscribe.Notifications = new List<string>(new string[] 
      {
        "remoteControlChangedRequest",
        "speakerListChanged",
        "speakerConnectedChanged",
        "speakerPasswordChanged",
        "speakerVolumeChanged"
      });
      
      try
      {
				
				SendMessage(tempSubscribe, SubscribeCallBack);
      }
      catch (Exception e)
      {
        Logger.Write("Error sending subscribe. {0}", e);
      }
    }
    
    private void SubscribeCallBack(SSRMessage msg)
    {
    	var tempSubscribeReply = (SSRSubscribeReplyMessage)msg;
      
      if (tempSubscribeReply != null)
      {
        try
        {
          // The nullable casts throw if the reply omits either flag. The catch then resets both
          // flags to false and empties the metadata.
          _canReverseConnect = (bool)tempSubscribeReply.CanConnect;
          _canRemoteControl = (bool)tempSubscribeReply.CanRemoteControl;

          // Reply speakers are merged by LongIdentifier; speakers already cached but absent from
          // the reply stay in the map.
          lock (_remoteSpeakersLock)
          {
            foreach (SSRSpeakerDictionary tempSpeakerDictionary in tempSubscribeReply.Speakers)
            {
              _remoteSpeakers[tempSpeakerDictionary.LongIdentifier] = tempSpeakerDictionary;
            }
          }
          
          NotifyConnectabilityChanged();
          NotifyRemoteControlabilityChanged();
          NotifySpeakerListChanged();
        }
        catch (Exception e)
        {
          Logger.Write("Error parsing subscribe reply. {0}", e);
          _canReverseConnect = false;
          _canRemoteControl = false;
          _metadata = new SSRMetadataDictionary();
        }
      }
    }
    
    public void GetRemoteCommandCapabilities()
    {
			var tempGetRemoteCommandCapabilities = new SSRGetRemoteCommandCapabilitiesMessage();
			
      tempGetRemoteCommandCapabilities.RequestID = GetNextRequestID();

      try
      {
      	SendMessage(tempGetRemoteCommandCapabilities,GetRemoteCommandCapabilitiesCallback);
      }
      catch (Exception e)
      {
        Logger.Write("Error sending getRemoteCommandCapabilities. {0}", e);
      }
    }
    
    private void GetRemoteCommandCapabilitiesCallback(SSRMessage msg)
    {
    	var tempGetRemoteCommandCapabilitiesReply = (SSRGetRemoteCommandCapabilitiesReply)msg;
      try
      {
        // Only the "ssr" protocol entry is used. Its command list replaces _remoteCommands, and a
        // missing entry leaves the list empty.
        if (tempGetRemoteCommandCapabilitiesReply.Protocol.ContainsKey("ssr"))
        {
          _remoteCommands = tempGetRemoteCommandCapabilitiesReply.Protocol["ssr"].Commands;
        }
        else
        {
          _remoteCommands.Clear();
        }
      }
      catch (Exception e)
      {
        Logger.Write("Error parsing getRemoteCommandCapabilities reply. {0}", e);
        _remoteCommands.Clear();
      }
      
      // Raised on success, on a missing entry and on a parse error alike.
      NotifyRemoteCapabilitiesChanged();
    }

    public void GetSourceMetadata()
    {
			var tempGetSourceMetadata = new SSRGetSourceMetadataMessage();
			
		  tempGetSourceMetadata.RequestID = GetNextRequestID();
			
      var tempRequestedData = new Dictionary<string, object>();
      // Image entries carry a pixel size, and the other entries carry true to ask for that field.
      tempRequestedData.Add("icon", _smallImageSize);
      tempRequestedData.Add("machineIcon", _largeImageSize);
      tempRequestedData.Add("albumArt", _largeImageSize);
      tempRequestedData.Add("machineName", true);
      tempRequestedData.Add("sourceName", true);
      tempRequestedData.Add("title", true);
      tempRequestedData.Add("album", true);
      tempRequestedData.Add("artist", true);
      tempRequestedData.Add("remoteControlAvailable", true);

			tempGetSourceMetadata.RequestedData = tempRequestedData;
			
      try
      {
				SendMessage(tempGetSourceMetadata,GetSourceMetadataCallback);
      }
      catch (Exception e)
      {
        Logger.Write("Error sending getSourceMetaData. {0}", e);
      }
    }
    
    private void GetSourceMetadataCallback(SSRMessage msg)
    {
    	var tempGetSourceMetadataReply = (SSRGetSourceMetadataReplyMessage)msg;
      
      try
      {
        SSRMetadataDictionary tempMetadata = tempGetSourceMetadataReply.Metadata;
  
        if (tempMetadata != null)
        {
          // When remote control is available, capabilities come in a second round trip and
          // RemoteCapabilitiesChanged fires later. Otherwise the list is emptied and the event
          // fires now.
          if (tempMetadata.RemoteControlAvailable == true)
          {
            GetRemoteCommandCapabilities();
          }
          else
          {
            _remoteCommands.Clear();
            NotifyRemoteCapabilitiesChanged();
          }
          
          // Assigned before MetadataChanged is raised, so handlers read the new data through
          // Metadata.
          _metadata = tempMetadata;
        }
        else
        {
          // A reply without metadata leaves the remote command list untouched and still raises
          // MetadataChanged.
          _metadata = new SSRMetadataDictionary();
        }
  
        NotifyMetadataChanged();
      }
      catch (Exception e)
      {
        Logger.Write("Error parsing getSourceMetaData reply. {0}", e);
      }
    }

    public void ConnectToSpeaker(SSRSpeakerDictionary theSpeaker)
    {
			var tempConnect = new SSRConnectToSpeakerMessage();
			
			tempConnect.RequestID = GetNextRequestID();
      tempConnect.LongIdentifier = theSpeaker.LongIdentifier;
			
      try
      {
				SendMessage(tempConnect,ConnectToSpeakerCallback);
      }
      catch (Exception e)
      {
        Logger.Write("Error sending connectToSpeaker. {0}", e);
      }
    }
    
    private void ConnectToSpeakerCallback(SSRMessage msg)
    {
      try
      {
      	var tempConnectToSpeakerReply = (SSRConnectToSpeakerReplyMessage)msg;
        // A null Success is not treated as failure here; only an explicit false logs and alerts.
        if (tempConnectToSpeakerReply.Success == false)
        {
          Logger.Write("Error while trying to connect: {0} - {1}", tempConnectToSpeakerReply.ErrorCode, tempConnectToSpeakerReply.ErrorMessage);
          // Show an alert to the user so they know something went wrong
          if (tempConnectToSpeakerReply.ErrorMessage != null)
          {
            // Published through the Prism event aggregator so the UI can alert the user; this
            // happens only when the remote supplied an error message.
            _eventAggregator.GetEvent<ShowAlertMessageEvent>().Publish(tempConnectToSpeakerReply.ErrorMessage);
          }
        }
      }
      catch (Exception e)
      {
        Logger.Write("Exception while parsing ConnectToSpeakerCallback: {0}", e);
      }
    }

    /// <summary>
    /// Each Notify helper checks for subscribers and then calls them synchronously on the current
    /// thread.
    /// </summary>
    private void NotifyConnectabilityChanged()
    {
      if (ConnectabilityChanged != null)
      {
        ConnectabilityChanged(this, new EventArgs());
      }
    }
    
    private void NotifyRemoteControlabilityChanged()
    {
      if (RemoteControlabilityChanged != null)
      {
        RemoteControlabilityChanged(this, new EventArgs());
      }
    }
    
    private void NotifyRemoteCapabilitiesChanged()
    {
      if (RemoteCapabilitiesChanged != null)
      {
        RemoteCapabilitiesChanged(this, new EventArgs());
      }
    }
    
    private void NotifyMetadataChanged()
    {
      if (MetadataChanged != null)
      {
        MetadataChanged(this, new EventArgs());
      }
    }
    
    private void NotifyVolumeChanged(SSRSpeakerDictionary theSpeaker)
    {
      if (VolumeChanged != null)
      {
        VolumeChanged(this, new RemoteSpeakerEventArgs(theSpeaker));
      }
    }
    
    private void NotifyPasswordChanged(SSRSpeakerDictionary theSpeaker)
    {
      if (PasswordChanged != null)
      {
        PasswordChanged(this, new RemoteSpeakerEventArgs(theSpeaker));
      }
    }
    
    private void NotifyConnectivityChanged(SSRSpeakerDictionary theSpeaker)
    {
      if (ConnectivityChanged != null)
      {
        ConnectivityChanged(this, new RemoteSpeakerEventArgs(theSpeaker));
      }
    }
    
    private void NotifySpeakerListChanged()
    {
      if (RemoteSpeakerListChanged != null)
      {
        RemoteSpeakerListChanged(this, new EventArgs());
      }
    }
    
    private void NotifySourceListChanged()
    {
      if (SourceListChanged != null)
      {
        SourceListChanged(this, new EventArgs());
      }
    }
    #endregion
    
    #region General messages
    /// <summary>
    /// The callback gets true only for an explicit Success of true, so null counts as failure. If
    /// sending throws, the callback is never called.
    /// </summary>
    public void SendRemoteCommand(SSRRemoteCommand command, Action<bool> callback)
    {
      SSRRemoteCommandMessage tempRemoteCommand = new SSRRemoteCommandMessage();
      tempRemoteCommand.RequestID = GetNextRequestID();
      tempRemoteCommand.CommandName = command;
      
      try
      {
				SendMessage(tempRemoteCommand, msg => {
					var tempRemoteCommandReply = (SSRRemoteCommandReplyMessage) msg;
	        if (tempRemoteCommandReply.Success == true)
	        {
	          callback(true);
	        }
	        else
	        {
	          Logger.Write("Error sending remoteCommand. {0}", tempRemoteCommandReply.ErrorMessage);
	          callback(false);
	        }
	      });
      }
      catch (Exception e)
      {
        Logger.Write("Error sending remoteCommand. {0}", e);
      }
    }
    #endregion
    
    #region Speaker Connecting
    public void DisconnectSpeaker(SSRSpeakerDictionary theSpeaker)
    {
			var tempDisconnect = new SSRDisconnectSpeakerMessage();
			
      tempDisconnect.RequestID = GetNextRequestID();
			tempDisconnect.LongIdentifier = theSpeaker.LongIdentifier;
			
      try
      {
				SendMessage(tempDisconnect,DisconnectSpeakerCallback);
      }
      catch (Exception e)
      {
        Logger.Write("Error sending disconnectSpeaker. {0}", e);
      }
    }

    private void DisconnectSpeakerCallback(SSRMessage msg)
    {
      SSRDisconnectSpeakerReplyMessage tempDisconnectReply = (SSRDisconnectSpeakerReplyMessage)msg;
      try
      {
        // A null Success is logged as a failure too, though nothing else reacts to it.
        if (tempDisconnectReply.Success != true)
        {
          Logger.Write("Error while disconnect speaker. {0}", tempDisconnectReply.ErrorMessage);
        }
      }
      catch (Exception e)
      {
        Logger.Write("Error parsing disconnectSpeaker reply. {0}", e);
      }
    }
    #endregion
    
    #region Authentication
    /// <summary>
    /// The original payload is stored under the authenticate request's ID before sending, so
    /// AuthenticateCallback can find it by the reply's ReplyID even if the reply arrives quickly.
    /// </summary>
    private void Authenticate(SSRMessagePayload originalPayload)
    {
			var tempAuth = new SSRAuthenticateMessage();
			
      tempAuth.RequestID = GetNextRequestID();
      tempAuth.DACPID = _DACPID;
      
      try
      {
        // Store our pending auth request so we can respond when we receive a success reply
        lock (_pendingAuthentication)
        {
          _pendingAuthentication[tempAuth.RequestID] = originalPayload;
        }
        SendMessage(tempAuth,AuthenticateCallback);
      }
      catch (Exception e)
      {
        Logger.Write("Error authenticating. {0}", e);
      }
    }

    private void AuthenticateCallback(SSRMessage msg)
    {
      SSRAuthenticateReplyMessage tempAuthReply = (SSRAuthenticateReplyMessage)msg;
      try
      {
        // A missing DACPSuccess makes .Value throw, which ends up in the log like a failure. A
        // failed authentication drops the original request without calling its callback.
        if (tempAuthReply.DACPSuccess.Value)
        {
          lock (_pendingAuthentication)
          {
            if (_pendingAuthentication.ContainsKey(tempAuthReply.ReplyID))
            {
              SSRMessagePayload originalMessage = _pendingAuthentication[tempAuthReply.ReplyID];

              // The resend gets a fresh request ID, and SendMessage registers the original
              // callback for it, so that reply completes the original request.
              originalMessage.originalMessage.RequestID = GetNextRequestID();

              SendMessage(originalMessage.originalMessage,originalMessage.responseCallBack);
            }
          }
        }
        else
        {
          Logger.Write("Authentication Failed. {0}", tempAuthReply);
        }
      }
      catch (Exception e)
      {
        Logger.Write("Error with authentication response. {0}", e);
      }
    }
    #endregion

    #region IDisposable members
    /// <summary>
    /// Managed state is cleared first, then the connection is disposed. After this, incoming
    /// messages fail inside the dispatcher's try block and are only logged.
    /// </summary>
    public void Dispose()
    {
      Logger.Write("Disposing of SSRSource");
      this.CleanUpManagedResources();
      this.CleanUpNativeResources();
      GC.SuppressFinalize(this);
    }
    
    protected virtual void CleanUpManagedResources()
    {
      if (_pendingAuthentication != null)
      {
        _pendingAuthentication.Clear();
        _pendingAuthentication = null;
      }
      // With the lock object gone, GetNextRequestID returns an empty string instead of a new ID.
      _requestIDDummyLock = null;
      if (_responseCallbacks != null)
      {
        _responseCallbacks.Clear();
        _responseCallbacks = null;
      }
    }
    
    protected virtual void CleanUpNativeResources()
    {
      if (_ssrConnection != null)
      {
        _ssrConnection.Dispose();
      }
    }
    
    /// <summary>
    /// The finalizer only disposes the connection and leaves the managed dictionaries alone.
    /// </summary>
    ~SSRSource()
    {
      this.CleanUpNativeResources();
    }
    #endregion
	}
}
