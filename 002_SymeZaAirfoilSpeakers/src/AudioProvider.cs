/*
 * Wraps one audio source as a bindable object, built either from an AirTunes connection or from an
 * SSRSource; the constructor used decides which events feed its properties. Those events set
 * names, track fields and images. Images are built inside _uiThread.Invoke, where
 * HasInitialMetadata becomes true once metadata has arrived. Setters also raise the names of the
 * computed properties that depend on them. ExecuteRemoteCommand and SetRemoteSource pass calls on
 * to the SSRSource, and do nothing or report false when there is none.
 */
using System;
using System.ComponentModel;
using System.Linq;
using SymeZa.AirTunes.Server;
using SymeZa.Epidermis;
using SymeZa.SlipstreamRemote;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SymeZa.AirfoilSpeakers
{
	internal class AudioProvider : INotifyPropertyChanged
	{
		internal SSRSource TheSSRSource { get; private set; }
		/// <summary>
		/// True exactly when the connection constructor was used, since only the SSR constructor
		/// sets TheSSRSource.
		/// </summary>
		public bool IsAirPlaySender
		{
			get {
				return TheSSRSource == null ;
			}
		}
		public bool IsiTunes
		{
			get {
				// This is a substring test, so any user agent that contains "iTunes" counts. A
				// null user agent gives false.
				string clientSoftware = AirTunesConnection.UserAgent;
				if (clientSoftware == null)
					return false;
				if (clientSoftware.Contains("iTunes"))
					return true;
				return false;
				
			}
		}
		public string RemoteNetworkID
		{
			get {
				if (TheSSRSource == null)
					return null;
				return TheSSRSource.RemoteNetworkID;
			}
		}

		private bool _supportsReverseConnect;
		public bool SupportsReverseConnect
		{
			get {
				return _supportsReverseConnect;
			}
			set {
				_supportsReverseConnect = value;
				NotifyPropertyChanged("SupportsReverseConnect") ;
			}
		}
		private bool _supportsRemoteControl;
		public bool SupportsRemoteControl
		{
			get {
				return _supportsRemoteControl;
			}
			set {
				_supportsRemoteControl = value;
				NotifyPropertyChanged("SupportsRemoteControl") ;
				// HasRemoteSpeakers depends on this flag, so its listeners are notified here as
				// well.
				NotifyPropertyChanged("HasRemoteSpeakers");
			}
		}
		
		private bool _sourceSupportsRemoteControl;
		public bool SourceSupportsRemoteControl
		{
			get {
				return _sourceSupportsRemoteControl;
			}
			set {
				_sourceSupportsRemoteControl = value;
				NotifyPropertyChanged("SourceSupportsRemoteControl") ;
				NotifyPropertyChanged("SourceSupportsRemoteControl");
			}
		}
		private bool _hasRemoteSpeakers;
		public bool HasRemoteSpeakers{
			get {
				// Whatever speaker list was last reported, the answer is false while remote
				// control is unsupported.
				if (!SupportsRemoteControl)
					return false;
				return _hasRemoteSpeakers;
			}
			set {
				_hasRemoteSpeakers = value;
				NotifyPropertyChanged("HasRemoteSpeakers");
			}
		}
		private bool _supportsChangingSource;
		public bool SupportsChangingSource
		{
			get {
				return _supportsChangingSource;
			}
			set {
				_supportsChangingSource = value;
				NotifyPropertyChanged("SupportsChangingSource") ;
			}
		}
		
		private bool _isReceivingAudio;
		public bool IsReceivingAudio
		{
			get {
				return _isReceivingAudio;
			}
			set {
				_isReceivingAudio = value;
				NotifyPropertyChanged("IsReceivingAudio") ;
			}
		}
		
		private string _providerName;
		public string ProviderName
		{
			get {
				return _providerName;
			}
			set {
				_providerName = value;
				NotifyPropertyChanged("ProviderName");
			}
		}
		
		private object _sourceIcon; // object, so the class loads without WPF
		public System.Windows.Media.ImageSource SourceIcon
		{
			get {
				return (System.Windows.Media.ImageSource)_sourceIcon;
			}
			set {
				_sourceIcon = value;
				NotifyPropertyChanged("SourceIcon");
			}
		}
		
		private object _albumArt;
		public System.Windows.Media.ImageSource AlbumArt
		{
			get {
				return (System.Windows.Media.ImageSource)_albumArt;
			}
			set {
				_albumArt = value;
				NotifyPropertyChanged("AlbumArt");
			}
		}
		
		private string _sourceName;
		public string SourceName
		{
			get {
				return _sourceName;
			}
			set {
				_sourceName = value;
				NotifyPropertyChanged("SourceName");
				NotifyPropertyChanged("SourceNameWithMetadata");
			}
		}
		
		private string _trackTitle;
		public string TrackTitle
		{
			get {
				return _trackTitle;
			}
			set {
				_trackTitle = value;
				NotifyPropertyChanged("TrackTitle");
				NotifyPropertyChanged("SourceNameWithMetadata");
			}
		}
		
		private string _trackAlbum;
		public string TrackAlbum
		{
			get {
				return _trackAlbum;
			}
			set {
				_trackAlbum = value;
				NotifyPropertyChanged("TrackAlbum");
			}
		}
		
		private string _trackArtist;
		public string TrackArtist
		{
			get {
				return _trackArtist;
			}
			set {
				_trackArtist = value;
				NotifyPropertyChanged("TrackArtist");
			}
		}
		
		/// <summary>
		/// Example: SourceName "iTunes" with TrackTitle "Song" gives "iTunes : Song". A null or
		/// empty title gives SourceName alone. This is why both of those setters raise this name.
		/// </summary>
		public string SourceNameWithMetadata
		{
			get {
				if (TrackTitle != null && TrackTitle.Length > 0) {
					return "" + this.SourceName + " : " + TrackTitle;
				}
				return SourceName;				
			}
		}
		
		private bool _hasInitialMetadata;
		public bool HasInitialMetadata
		{
			get {
				return _hasInitialMetadata;
			}
			set {
				_hasInitialMetadata = value;
				NotifyPropertyChanged("HasInitialMetadata");
			}
		}

		/// <summary>
		/// The manager can set this later on an SSR-backed provider, once an AirTunes connection
		/// with the same client ID arrives.
		/// </summary>
		public AirTunes.Server.Connection AirTunesConnection	{ get; set; }
		
		IEventAggregator _eventAggregator;
		/// <summary>
		/// Images are made and HasInitialMetadata set on the UI thread.
		/// </summary>
		ISynchronizeInvoke _uiThread;
		/// <summary>
		/// AirPlay-side constructor: it subscribes to the connection's metadata, image and name
		/// events and seeds ProviderName. TheSSRSource stays null, which makes IsAirPlaySender
		/// true.
		/// </summary>
		public AudioProvider(IEventAggregator eventAggregator, AirTunes.Server.Connection airtunesConnection, ISynchronizeInvoke uiThread)
		{
			_eventAggregator = eventAggregator;
			_uiThread = uiThread;
			AirTunesConnection = airtunesConnection;
			
			AirTunesConnection.MetadataChanged += OnConnectionMetadataChanged;
			AirTunesConnection.MetadataImageChanged += OnConnectionImageChanged;
			AirTunesConnection.ResolvedRemoteComputerName += OnConnectionNameResolved;
			ProviderName = AirTunesConnection.HumanReadablePeerName;
			
		}
		
		/// <summary>
		/// Handlers are attached before Subscribe and the two Get requests, so any changes raised
		/// in response find them in place.
		/// </summary>
		public AudioProvider(IEventAggregator eventAggregator, SSRSource ssrSource, ISynchronizeInvoke uiThread)
		{
			_eventAggregator = eventAggregator;
			_uiThread = uiThread;
			AirTunesConnection = null;
			TheSSRSource = ssrSource;
			
			// register for any changes to speaker list
			TheSSRSource.MetadataChanged += OnSourceMetadataChanged;
			TheSSRSource.RemoteControlabilityChanged += OnRemoteControlChanged;
			TheSSRSource.ConnectabilityChanged += OnConnectabilityChanged;
			TheSSRSource.RemoteSpeakerListChanged += OnRemoteSpeakerListChanged;
			TheSSRSource.Subscribe();
			TheSSRSource.GetSourceMetadata();
			TheSSRSource.GetSourceList();
		}

		/// <summary>
		/// A missing source, a null speaker list or an empty array all give false.
		/// </summary>
		void OnRemoteSpeakerListChanged (object sender, EventArgs e) {
			if (TheSSRSource != null && TheSSRSource.RemoteSpeakers != null) {
				HasRemoteSpeakers =  TheSSRSource.RemoteSpeakers.Length != 0;
			} else {
				HasRemoteSpeakers = false;
			}
		}

		/// <summary>
		/// The sender's name, once the connection has it (from the session or a lookup).
		/// </summary>
		void OnConnectionNameResolved (object sender, EventArgs e) {
			ProviderName = AirTunesConnection.HumanReadablePeerName;
		}

		void OnConnectabilityChanged (object sender, EventArgs e) {
			SupportsReverseConnect = TheSSRSource.CanReverseConnect;

		}

		void OnRemoteControlChanged (object sender, EventArgs e) {
			SupportsChangingSource = TheSSRSource.CanChangeSource;
			SupportsRemoteControl = TheSSRSource.CanRemoteControl;
			
		}
		
		/// <summary>
		/// The image is decoded on the UI thread. When decoding returns null, the packaged no-art
		/// image is shown instead.
		/// </summary>
		private void OnConnectionImageChanged(object sender, MetadataImageEventArgs e)
		{
			
			_uiThread.Invoke((Action)delegate {
			                              	System.Windows.Media.ImageSource albumImage = ImageConverter.ImageSourceFromData(e.Base64ImageData, e.MimeType);
			                              	if (albumImage != null) {
			                              		this.AlbumArt = albumImage;
			                              	} else {
			                              		this.AlbumArt = new BitmapImage(new Uri("pack://application:,,,/AirfoilSatellite;component/Resources/Images/afs_no-art.png"));				
			                              	}
			                              	
			                              	
			                              }, null);
		}
		
		/// <summary>
		/// The source name and icon both come from the user agent test, and the track fields come
		/// from the metadata dictionary. HasInitialMetadata is set last, after the icon, on the UI
		/// thread.
		/// </summary>
		void OnConnectionMetadataChanged(object sender, MetadataEventArgs e)
		{
			if (this.IsiTunes) {
				this.SourceName = "iTunes";
			} else {
				this.SourceName = "AirPlay Sender";
			}

			this.ProviderName = AirTunesConnection.HumanReadablePeerName;

			this.TrackAlbum = e.Metadata.GetValueOrDefault("Album");
			this.TrackArtist = e.Metadata.GetValueOrDefault("Artist");
			this.TrackTitle = e.Metadata.GetValueOrDefault("Title");

			_uiThread.Invoke((Action)delegate {
			                              	if (this.IsiTunes) {
			                              		this.SourceIcon = new BitmapImage(new Uri("pack://application:,,,/AirfoilSatellite;component/Resources/Images/iTunes.png"));				
			                              	} else {
			                              		this.SourceIcon = new BitmapImage(new Uri("pack://application:,,,/AirfoilSatellite;component/Resources/Images/airplay.png"));				
			                              	}
			                              	HasInitialMetadata = true;
			                              	
			                              }, null);
		}


		/// <summary>
		/// Returns a fresh array of the sources of the given type, or null when the source holds
		/// none of that type.
		/// </summary>
		public SSRSourceDictionary[] GetRemoteSources (RemoteSourceType type) {
			if (TheSSRSource.RemoteSources.ContainsKey(type))
				return TheSSRSource.RemoteSources[type].ToArray();
			return null;
		}
		
		/// <summary>
		/// Finds this machine's own entry in the remote speaker list by matching LongIdentifier to
		/// LocalNetworkID. Returns null when there is no SSRSource or no entry matches.
		/// </summary>
		public SSRSpeakerDictionary ThisSpeakerDictionary () {
			if (TheSSRSource == null)
				return null;
			
			foreach (SSRSpeakerDictionary remoteSpeaker in TheSSRSource.RemoteSpeakers.ToArray()) {
				if (remoteSpeaker.LongIdentifier == TheSSRSource.LocalNetworkID) {
					return remoteSpeaker;
				}
			}
			return null;
		}
		
		/// <summary>
		/// With no SSRSource, a non-null callback is given false at once and no command is sent.
		/// </summary>
		public void ExecuteRemoteCommand (SSRRemoteCommand command, Action<bool> callback) {
			if (TheSSRSource == null) {
				if (callback != null) {
					callback(false);
				}
				return;
			}
			TheSSRSource.SendRemoteCommand(command, callback);
		}
		
		public void SetRemoteSource(SSRSourceDictionary source) {
			if (TheSSRSource != null) {
				TheSSRSource.SelectSource(source);
			}
		}
		
		private void OnSourceMetadataChanged(object sender, EventArgs e) {
			this.SourceName = TheSSRSource.Metadata.SourceName;
			this.ProviderName = TheSSRSource.Metadata.MachineName;

			this.TrackAlbum = TheSSRSource.Metadata.Album;
			this.TrackArtist = TheSSRSource.Metadata.Artist;
			this.TrackTitle = TheSSRSource.Metadata.Title;
			this.SourceSupportsRemoteControl = (bool)TheSSRSource.Metadata.RemoteControlAvailable;
			
			_uiThread.Invoke((Action)delegate {
			                              	string base64Icon = TheSSRSource.Metadata.Icon;
			                              	this.SourceIcon = ImageConverter.ImageSourceFromData(base64Icon, "image/png");
			                              	base64Icon = TheSSRSource.Metadata.AlbumArt;
			                              	// When there is no album art, the machine's icon is
			                              	// shown in its place.
			                              	if (base64Icon == null || base64Icon.Length == 0) {
			                              		base64Icon = TheSSRSource.Metadata.MachineIcon;
			                              	}
			                              	this.AlbumArt = ImageConverter.ImageSourceFromData(base64Icon, "image/png");
			                              	HasInitialMetadata = true;
			                              	
			                              }, null);
		}
		
		#region INotifyPropertyChanged Members
		
		/// <summary>
		/// Standard PropertyChanged event
		/// </summary>
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// notifies the world that this property has changed
		/// </summary>
		/// <param name="propertyName">name of property which changed</param>
		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		
		#endregion
		
	}
}
