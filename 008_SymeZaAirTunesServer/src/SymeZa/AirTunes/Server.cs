/*
 * Accepts RTSP clients over TCP, wraps each in a Connection, forwards its events to subscribers
 * and advertises the listener over Bonjour. Run must come first: it sets the static Invokable used
 * by health checks, opens listeners and schedules publication. Publication is delayed by a timer
 * and repeated whenever RSAKey, the host name or the password setting changes, and the service
 * type and TXT keys depend on whether an RSA key is set. Stop and Dispose close listeners, stop
 * the connections and cancel publication.
 */
using System;
using System.Globalization;

namespace SymeZa.AirTunes
{
	namespace Server
	{
		using System.Collections;
		using System.Collections.Generic;
		using System.Net;
		using System.Net.NetworkInformation;
		using System.Net.Sockets;
		using System.ComponentModel;
		using System.Threading;
		using Mono.Zeroconf;
		using SymeZa.AirTunes.Server;
		using SymeZa.Neurotransmitter;

		/// <summary>
		/// Carries the affected Connection to the server's connection events.
		/// </summary>
		public class ConnectionEventArgs : EventArgs
		{
			private Connection mConnection;

			public ConnectionEventArgs (Connection connection)
			{
				mConnection = connection;
			}

			public Connection Connection { get { return mConnection; } }
		}

		public class Server : IDisposable
		{
			private const int kPreferredRTSPPort = 5000;
			private const string kRaopServiceString = "_raop._tcp.";
			private const string kAirfoilSpeakersServiceString = "_airfoilspeaker._tcp.";


			private TcpListener mRTSPListenSocket;
			private TcpListener mRTSPListenSocketV6;
			private List<Connection> mConnections;
			/// <summary>
			/// Not a lock: set while Stop walks mConnections, so connection_DidStop does not remove
			/// items from the list during that loop.
			/// </summary>
			private bool mConnectionListLock;

			/// <summary>
			/// Static, so every Server instance shares the Invokable of the last Run call.
			/// </summary>
			internal static ISynchronizeInvoke Invokable;
			private ISyncedAudioPlayerFactory mAudioPlayerFactory;
			private String mInterfaceAddress;
			private Dictionary<string, string> mRSAKey;
			private UInt32 mFlags;
			private Timer mPublishTimer;
			private RegisterService mPublishService;

			public event CancelEventHandler AcceptingConnection;
			public event ConnectionEventHandler AcceptedConnection;
			public event ConnectionEventHandler ConnectionReady;
			public event ConnectionEventHandler ConnectionDidStop;
			public event ConnectionEventHandler ConnectionStatusTextChanged;
			public event ConnectionEventHandler ConnectionHealthChanged;

			public Server (ISyncedAudioPlayerFactory audioPlayerFactory, uint flags)
			{
				mAudioPlayerFactory = audioPlayerFactory;
				mConnections = new List<Connection> ();
				mFlags = flags;
			}

			public void Run (ISynchronizeInvoke invokable)
			{
				Invokable = invokable;
				Properties.Instance.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler (Default_PropertyChanged);
				// Listeners are opened unless bit 32 is set without bit 64; without them
				// ReloadService returns before publishing anything.
				if ((mFlags & 32u) == 0 || (mFlags & 64u) != 0) {
					CreateListenSocket ();
				}
				ReloadService ();
			}

			public void Stop ()
			{
				// A new delegate instance still unsubscribes, because delegates compare equal by
				// target and method.
				Properties.Instance.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler (Default_PropertyChanged);
				if (mPublishTimer != null) {
					mPublishTimer.Change (Timeout.Infinite, Timeout.Infinite);
					mPublishTimer.Dispose ();
					mPublishTimer = null;
				}
				StopListenSockets ();
				// Stop disposes each connection itself here, so DidStop handlers fired during this
				// loop leave the list alone.
				mConnectionListLock = true;
				foreach (Connection connection in mConnections) {
					connection.Stop ();
					connection.Dispose ();
				}
				mConnectionListLock = false;
				mConnections.Clear ();
				if (mPublishService != null) {
					mPublishService.Dispose ();
					mPublishService = null;
				}
			}

			public IList<Connection> Connections {
				get { return this.mConnections; }
			}

			public string InterfaceAddress {
				get { return mInterfaceAddress; }
			}

			public Dictionary<string, string> RSAKey {
				get { return mRSAKey; }
				set { mRSAKey = value; ReloadService ();}
			}

			/// <summary>
			/// The fields are cleared before the listeners stop, so an accept callback that still
			/// completes no longer matches them and does not start another accept.
			/// </summary>
			private void StopListenSockets ()
			{
				TcpListener listener = mRTSPListenSocket;
				TcpListener listenerV6 = mRTSPListenSocketV6;
				mRTSPListenSocket = null;
				mRTSPListenSocketV6 = null;
				if (listener != null) {
					listener.Stop ();
				}
				if (listenerV6 != null) {
					listenerV6.Stop ();
				}
			}

			/// <summary>
			/// Listens on port 5000 for IPv4 and, where the OS supports it, IPv6. If the port is
			/// taken, the IPv4 listener is recreated on a port the OS picks, and no IPv6 listener
			/// is kept.
			/// </summary>
			private void CreateListenSocket ()
			{
				try {
					IPEndPoint localEP = new IPEndPoint(IPAddress.Any, kPreferredRTSPPort);
					mRTSPListenSocket = new TcpListener(localEP);
					mRTSPListenSocket.Start();
					if (Socket.OSSupportsIPv6) {
						IPEndPoint localEPv6 = new IPEndPoint(IPAddress.IPv6Any, kPreferredRTSPPort);
						mRTSPListenSocketV6 = new TcpListener(localEPv6);
						mRTSPListenSocketV6.Start();
						mRTSPListenSocketV6.BeginAcceptTcpClient(new AsyncCallback(DoAcceptTcpClientCallback), mRTSPListenSocketV6);
					}
				} catch(SocketException ex) {
					if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse) {
						IPEndPoint localEP = new IPEndPoint(IPAddress.Any, 0);
						mRTSPListenSocket = new TcpListener(localEP);
						mRTSPListenSocket.Start();
					}
				}
				mRTSPListenSocket.BeginAcceptTcpClient(new AsyncCallback(DoAcceptTcpClientCallback), mRTSPListenSocket);
			}

			/// <summary>
			/// Runs on a pool thread for each finished accept. A stopped listener ends the chain; a
			/// failed accept still starts the next accept.
			/// </summary>
			private void DoAcceptTcpClientCallback (IAsyncResult ar)
			{
				Logger.SharedLogger.Write ("Preparing to start tcp client");
				TcpListener listener = (TcpListener)ar.AsyncState;

				TcpClient client;
				try {
					client = listener.EndAcceptTcpClient (ar);
				} catch (SocketException) {
					Logger.SharedLogger.Write ("Failed!");
					client = null;
				} catch (ObjectDisposedException) {
					return;
				}
				// The listener was replaced or stopped, so the client is closed and no new accept
				// is started.
				if (listener != mRTSPListenSocket && listener != mRTSPListenSocketV6) {
					if (client != null) {
						client.Close ();
					}
					return;
				}
				if (client != null) {
					Logger.SharedLogger.Write ("We have a client");
					CancelEventArgs eventArgs = new CancelEventArgs ();
					OnAcceptingConnection (eventArgs);
					// Any AcceptingConnection handler can refuse the client by setting Cancel.
					if (!eventArgs.Cancel) {
						Connection connection = new Connection (mAudioPlayerFactory, client);
						// Handlers are attached before Run so no early event is missed.
						connection.DidStop += new EventHandler (connection_DidStop);
						connection.StatusTextChanged += new EventHandler (connection_StatusTextChanged);
						connection.HealthChanged += new EventHandler (connection_HealthChanged);
						connection.IsReady += new EventHandler (connection_IsReady);
						connection.RSAKey = mRSAKey;
						mConnections.Add (connection);
						connection.Run ();
						OnAcceptedConnection (connection);
					} else {
						Logger.SharedLogger.Write ("Client canceled.");
						client.Close();
					}
				}
				// Starts the next accept on the same listener, keeping one accept pending per
				// listener.
				if (listener == mRTSPListenSocket || listener == mRTSPListenSocketV6) {
					listener.BeginAcceptTcpClient(new AsyncCallback(DoAcceptTcpClientCallback), listener);
				}
			}

			private void connection_IsReady (object sender, EventArgs e)
			{
				Connection connection = sender as Connection;
				OnConnectionReady (connection);
			}

			private void connection_HealthChanged (object sender, EventArgs e)
			{
				Connection connection = sender as Connection;
				if (connection == null) {
					return;
				}
				OnConnectionHealthChanged (connection);
			}

			private void connection_StatusTextChanged (object sender, EventArgs e)
			{
				Connection connection = sender as Connection;
				if (connection == null) {
					return;
				}
				OnConnectionStatusTextChanged (connection);
			}

			/// <summary>
			/// Outside Stop, the stopped connection is removed and disposed here; subscribers are
			/// told in either case.
			/// </summary>
			private void connection_DidStop (object sender, EventArgs e)
			{
				Connection connection = sender as Connection;
				if (connection == null) {
					return;
				}
				if (!mConnectionListLock) {
					mConnections.Remove (connection);
					connection.Dispose ();
				}
				OnConnectionDidStop (connection);
			}

			/// <summary>
			/// OS platform name and major version, e.g. "Win32NT.6".
			/// </summary>
			private static string MachineString {
				get {
					return String.Format (System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}", System.Environment.OSVersion.Platform, System.Environment.OSVersion.Version.Major);
				}
			}

			/// <summary>
			/// The encryption and metadata keys are added only when an RSA key is set; all other
			/// keys are always present.
			/// </summary>
			private IDictionary GetTXTRecordDict (bool hasPassword)
			{
				string passwordString = hasPassword ? "true" : "false";
				Hashtable retVal = new Hashtable ();
				if (mRSAKey != null) {
					retVal.Add ("et", System.Text.Encoding.UTF8.GetBytes ("0,1"));		//encryption types
					retVal.Add ("cn", System.Text.Encoding.UTF8.GetBytes ("0,1"));		//compression types
					retVal.Add ("ek", System.Text.Encoding.UTF8.GetBytes ("1"));		//encryption key
					retVal.Add ("sm", System.Text.Encoding.UTF8.GetBytes ("false"));	//supports metadata
					retVal.Add ("sv", System.Text.Encoding.UTF8.GetBytes ("false"));	//supports volume
					retVal.Add ("vn", System.Text.Encoding.UTF8.GetBytes ("3"));		//protocol version
					retVal.Add ("md", System.Text.Encoding.UTF8.GetBytes ("0,1,2"));	//metadata types
				}
				retVal.Add ("txtvers", System.Text.Encoding.UTF8.GetBytes ("1"));	//Text Record Version
				retVal.Add ("pw", System.Text.Encoding.UTF8.GetBytes (passwordString));	//Requires password?
				retVal.Add ("sr", System.Text.Encoding.UTF8.GetBytes ("44100"));	//Samples Per Second
				retVal.Add ("ss", System.Text.Encoding.UTF8.GetBytes ("16"));		//Sample Size in bits
				retVal.Add ("ch", System.Text.Encoding.UTF8.GetBytes ("2"));		//Number of channels
				retVal.Add ("tp", System.Text.Encoding.UTF8.GetBytes ("UDP"));		//Supported transport protocols

				retVal.Add ("raAudioFormats", System.Text.Encoding.UTF8.GetBytes ("ALAC"));	
				retVal.Add ("rast", System.Text.Encoding.UTF8.GetBytes ("afs"));	//Can get server time
				retVal.Add ("rastx", System.Text.Encoding.UTF8.GetBytes ("iafs"));	//In-Timing-Sync: Is pause? | Is Active Remote | Can Get Time | Supports access control
				retVal.Add ("ramach", System.Text.Encoding.UTF8.GetBytes (MachineString));
				// Reports the running assembly's version.
				string raVer = System.Reflection.Assembly.GetExecutingAssembly ().GetName ().Version.ToString ();
				retVal.Add ("raver", System.Text.Encoding.UTF8.GetBytes (raVer));
				retVal.Add ("raflakyzeroconf", System.Text.Encoding.UTF8.GetBytes("true"));

				return retVal;
			}

			private TxtRecord GetTxtRecord ()
			{
				TxtRecord record = new TxtRecord ();
				IDictionary dict = GetTXTRecordDict (Properties.PasswordEnabled);
				foreach (DictionaryEntry entry in dict) {
					record.Add ((string)entry.Key, (byte[])entry.Value);
				}
				return record;
			}

			/// <summary>
			/// Reads the UTF-8 bytes back with the default encoding; where that is a single-byte
			/// code page, "é" (C3 A9) becomes "Ã©", one character per byte.
			/// </summary>
			private string StringToBonjourString(string oldString) {
				byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes (oldString);
				string bonjourString = System.Text.Encoding.Default.GetString (utf8Bytes, 0, utf8Bytes.Length);
				return bonjourString;
			}

			/// <summary>
			/// Cancels any pending publish and withdraws the current registration. If a listener
			/// exists, it schedules a new registration two seconds later. The timer is created once
			/// and reused.
			/// </summary>
			public void ReloadService ()
			{
				if (mPublishTimer != null) {
					mPublishTimer.Change (Timeout.Infinite, Timeout.Infinite);
				}
				if (mPublishService != null) {
					mPublishService.TxtRecord.Dispose ();
					mPublishService.Dispose ();
					mPublishService = null;
				}
				if (mRTSPListenSocket == null) {
					return;
				}
				// Uses the port actually bound, which differs from 5000 after the fallback.
				int port = ((IPEndPoint)mRTSPListenSocket.LocalEndpoint).Port;

				if (mPublishTimer == null) {
					mPublishTimer = new Timer ((state) => {
						string interfaceName = String.Format ("{0}@{1}", NetworkSettings.PrimaryMacAddress (), Properties.HostName);
						mInterfaceAddress = interfaceName;
	                        
						// One-shot: each ReloadService call re-arms it.
						mPublishTimer.Change (Timeout.Infinite, Timeout.Infinite);
						// Skips registration if another one already exists.
						if (mPublishService != null) {
							return;
						}
						try {
							mPublishService = new RegisterService ();
							mPublishService.Name = StringToBonjourString(interfaceName);
							// Without an RSA key the listener is advertised as an Airfoil Speakers
							// service, otherwise as RAOP.
							mPublishService.RegType = mRSAKey == null ? kAirfoilSpeakersServiceString : kRaopServiceString;
							mPublishService.ReplyDomain = "local.";
							mPublishService.Port = (short)port;
							mPublishService.TxtRecord = GetTxtRecord ();
							try {
								mPublishService.Register ();
							} catch (Exception ex) {
								Logger.SharedLogger.Write ("Couldn't re-register service {0}", ex);
							}
						} catch (Exception ex) {
							Logger.SharedLogger.Write ("Couldn't create bonjour service: {0}", ex);
						}
					});
				}

				//Bonjour tends to register a service twice
				//and that appears to stop AirTunes from working
				//It seems like it might be related to some kind of race
				//condition. As a work-around, delay this thing a bit.
				mPublishTimer.Change (2000, Timeout.Infinite);
			}

			private void Default_PropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				// Only these two settings affect the published name or TXT record.
				if (e.PropertyName == "HostName" || e.PropertyName == "PasswordEnabled") {
					ReloadService ();
				}
			}

			protected virtual void OnAcceptingConnection (CancelEventArgs e)
			{
				if (AcceptingConnection != null) {
					AcceptingConnection (this, e);
				}
			}

			protected virtual void OnAcceptedConnection (Connection connection)
			{
				if (AcceptedConnection != null) {
					AcceptedConnection (this, new ConnectionEventArgs (connection));
				}
			}

			protected virtual void OnConnectionReady (Connection connection)
			{
				if (ConnectionReady != null) {
					ConnectionReady (this, new ConnectionEventArgs (connection));
				}
			}

			protected virtual void OnConnectionDidStop (Connection connection)
			{
				if (ConnectionDidStop != null) {
					ConnectionDidStop (this, new ConnectionEventArgs (connection));
				}
			}

			protected virtual void OnConnectionStatusTextChanged (Connection connection)
			{
				if (ConnectionStatusTextChanged != null) {
					ConnectionStatusTextChanged (this, new ConnectionEventArgs (connection));
				}
			}

			protected virtual void OnConnectionHealthChanged (Connection connection)
			{
				if (ConnectionHealthChanged != null) {
					ConnectionHealthChanged (this, new ConnectionEventArgs (connection));
				}
			}

			#region IDisposable implementation

			public void Dispose ()
			{
				Dispose (true);
				GC.SuppressFinalize (this);
			}

			/// <summary>
			/// Unlike Stop, this does not unsubscribe from property changes or stop connections
			/// before disposing them.
			/// </summary>
			protected virtual void Dispose (bool disposing)
			{
				if (disposing) {
					StopListenSockets ();
					foreach (Connection connection in mConnections) {
						connection.Dispose ();
					}
					if (mPublishTimer != null) {
						mPublishTimer.Dispose ();
					}
				}
			}

			~Server ()
			{
				Dispose (false);
			}
			#endregion

		}
	}
}
