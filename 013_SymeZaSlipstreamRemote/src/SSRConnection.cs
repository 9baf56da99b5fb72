/*
 * Represents one TCP link in either role. The service constructor connects out and
 * NegotiateConnection runs the client handshake; the TcpClient constructor wraps an accepted
 * socket and AcceptNegotiation answers it. Both sides send a two-line announce (the protocol name,
 * then comma-separated key=value versions) and parse the peer's. Each requires major version 1 and
 * minor at least 2, and then the two ends exchange "OK" lines. Only after that does
 * StartReceivingMessages hand the socket to the messenger, whose messages return through
 * OnMessageReceived and MessageReceived. The nonce and authentication flags live in a
 * per-connection SSRAuthentication.
 */
using SymeZa;
using SymeZa.SlipstreamRemote;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;

using Mono.Zeroconf.Providers.Bonjour;


namespace SymeZa.SlipstreamRemote
{
	public class SSRConnection : IDisposable
	{
		
		#region Properties / Member Variables

		internal const string kProtocolName = "com.symeza.protocol.slipstreamremote";
		internal const string kProtocolMajorVersionKey = "majorversion";
		internal const string kProtocolMinorVersionKey = "minorversion";
		internal const string kProtocolACKMessage = "OK";
		/// <summary>
		/// Each line ends in a newline: first the protocol name, then
		/// "majorversion=1,minorversion=5".
		/// </summary>
		internal const string kProtocolAnnounce = kProtocolName+"\n"+kProtocolMajorVersionKey+"=1,"+kProtocolMinorVersionKey+"=5\n";
		/// <summary>
		/// Error replies are three lines: ERROR, a code and a message. The server appends the final
		/// newline when it sends one.
		/// </summary>
		internal const string kProtocolErrorBadVersion = "ERROR\n405\nBad Protocol Version";
		internal const string kProtocolErrorBadAck = "ERROR\n400\nBad Acknowledgement";
		internal const string kProtocolErrorTimeOut = "ERROR\n408\nNegotiate Timed Out";

		/// <summary>
		/// Milliseconds. The client uses it as a polling deadline and the server as a stream read
		/// timeout.
		/// </summary>
		internal const int kNegotiateTimeOut = 5000;


		TcpClient _client;
		string _localNetworkID;
		string _remoteNetworkID;
		string _localMachineName;
		string _remoteMachineName;
		/// <summary>
		/// Filled by ReadProtocolVersion from the peer's announce, so it holds the peer's version,
		/// not this side's.
		/// </summary>
		SSRProtocolVersion _protocolVersion;

		SSRAuthentication _authentication;

		SSRMessenger _messenger;

		string _remoteAddress = null;
		int _remotePort = 0;
		/// <summary>
		/// Guid.Empty until a valid instance-identifier TXT entry is read or the property is set.
		/// </summary>
		Guid _ssrClientID = Guid.Empty;

		internal SSRConnection()
		{
			// Every other constructor chains here, so the messenger and authentication state exist
			// before any further setup.
			_messenger = new SSRMessenger(OnMessageReceived);
			_authentication = new SSRAuthentication();
		}

		public SSRProtocolVersion ProtocolVersion
		{
			get { return _protocolVersion; }
		}

		#endregion

		#region Event Handlers

		public void Disconnect()
		{
			try
			{
				// The messenger is stopped before the stream and socket are closed. Any failure is
				// only logged, so Disconnect does not throw.
				_messenger.Stop();
				_client.GetStream().Close();
				_client.Close();
			}
			catch (Exception ex)
			{
				Logger.Write("Exception closing SSR connection: {0}", ex);
			}
		}

		public delegate void SSRClientIDChangedHandler(SSRConnection sender);
		public event MessageReceivedHandler MessageReceived;

		internal void OnMessageReceived(SSRMessage message)
		{
			// With no subscribers the message is dropped.
			if (MessageReceived != null)
				MessageReceived(this, new SSRMessageEventArgs(message));
		} // OnMessageReceived
		#endregion

		/// <summary>
		/// Construction
		/// </summary>
		/// <param name="remoteAddress">IP Address of the Destination</param>
		/// <param name="service">Bonjour service of the destination</param>
		internal SSRConnection(string remoteAddress, BrowseService service)
			: this()
		{
			_remoteAddress = remoteAddress;
            // UPort is cast to int for TcpClient, which connects right here and throws if the
            // connection fails.
            _remotePort = (int) service.UPort;
            _remoteMachineName = service.Name;
            _localMachineName = System.Environment.MachineName;
            // The remote machine name and the remote network ID both start as the Bonjour service
            // name.
            _remoteNetworkID = service.Name;
			_client = new TcpClient(remoteAddress, _remotePort);

            // Attempt to find client ID in the service txtRecord.
            if (service.TxtRecord["instance-identifier"] != null)
            {
                try
                {
                    string clientID = service.TxtRecord["instance-identifier"].ValueString;
                    // A missing or malformed GUID string resets the ID to Guid.Empty rather than
                    // failing the connection.
                    _ssrClientID = new Guid(clientID);

                    Logger.Write("Got initial SSR client-ID : {0}", clientID);
                }
                catch (Exception)
                {
                    Logger.Write("Initial SSR client-ID missing.");
                    _ssrClientID = Guid.Empty;
                }
            }
		}

		internal SSRConnection(TcpClient client)
			: this()
		{
			_client = client;
			// Used for accepted sockets. The remote address and port come from the socket's
			// endpoint, and the name and ID fields stay null until set.
			_remoteAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            _remotePort = ((IPEndPoint)client.Client.RemoteEndPoint).Port;
		}

		public string LocalNetworkID
		{
			get { return _localNetworkID; }
			set { _localNetworkID = value; }
		}
		public string LongIdentifier
		{
			// For example, network ID "ABC" and machine name "HOST" give "ABC@HOST".
			get { return String.Format("{0}@{1}", LocalNetworkID, LocalMachineName); }
		}

		public string AuthNonce
		{
			get { return _authentication.AuthNonce; }
		}

		/// <summary>
		/// Generates a 16 character hex nonce that should be included in
		/// every send, to avoid resend of capture packets.
		/// </summary>
		public string GenerateAuthenticationNonce()
		{
			return _authentication.GenerateAuthenticationNonce();
		}

		/// <summary>
		/// True only when every flag in authMethod is set, because SSRAuthentication masks the
		/// stored flags with the whole value and compares.
		/// </summary>
		public bool IsAuthenticatedWithMethod(SSRAuthenticationMethod authMethod)
		{
            return _authentication.IsAuthenticatedWithMethod(authMethod);
		}

		public bool AuthenticateWithDACP(string ssrDACPID, string authDACPID)
		{
			return _authentication.AuthenticateWithDACP(ssrDACPID, authDACPID);
		}

		public bool AuthenticateWithPassword(string ssrPassword, string passwordHMAC)
		{
			return _authentication.AuthenticateWithPassword(ssrPassword, passwordHMAC);
		}

		public string RemoteAddress
		{
			get { return _remoteAddress; }
		}

		public string RemoteMachineName
		{
			get { return _remoteMachineName; }
		}

		public string LocalMachineName
		{
			get { return _localMachineName; }
			set { _localMachineName = value; }
		}

		public string RemoteNetworkID
		{
			get { return _remoteNetworkID; }
			set { _remoteNetworkID = value; }
		}

        public Guid SSRClientID
        {
            get { return _ssrClientID; }
            set { _ssrClientID = value; }
        }

		internal void StartReceivingMessages()
		{
			_messenger.Start(_client);
		}

		/// <summary>
		/// Writes on the same TcpClient the messenger reads from. The result is the messenger's
		/// success flag.
		/// </summary>
		public bool SendMessage(SSRMessage msg)
		{
			return _messenger.SendSSRMessage(_client, msg);
		}

		/// <summary>
		/// This sends a single message and waits for reply that this message
		/// is supported by both ends of the connection.
		/// </summary>
		/// <returns></returns>
		internal bool NegotiateConnection()
		{
			try
			{
				NetworkStream stream = _client.GetStream();
				// Lines are read a byte at a time, so nothing the server sends after its "OK"
				// is taken from the messenger. StartReceivingMessages must not begin until
				// negotiation has ended.

				//Send my message
				SSRNetworkHelper.SendUTF8String(kProtocolAnnounce, stream);

				// Polls DataAvailable instead of blocking, so a silent server ends the loop after
				// kNegotiateTimeOut ms and the method returns false. The deadline bounds only the
				// wait for the first byte, not the reads that follow.
				DateTime negotateStarted = DateTime.Now;
				while (negotateStarted.AddMilliseconds(kNegotiateTimeOut) > DateTime.Now)
				{
					if (stream.DataAvailable)
					{
						string headerLine = SSRNetworkHelper.ReadUTF8Line(stream);

						// A closed stream makes ReadUTF8Line return null, so the Equals call
						// throws and the general catch turns that into false.
						if (!headerLine.Equals(kProtocolName))
							return false;

						// For example, "majorversion=1,minorversion=5" sets the version to 1.5,
						// which IsValidProtocol accepts. A peer at 1.1 or 2.0 would be rejected.
						ReadProtocolVersion(SSRNetworkHelper.ReadUTF8Line(stream));

						Logger.Write("Using Protocol version {0}.{1}", _protocolVersion.MajorVersion, _protocolVersion.MinorVersion);

						if (!IsValidProtocol())
							return false;

						// The client acknowledges first and then waits for the server's own "OK".
						// Anything else, including the first line of an ERROR reply, returns
						// false.
						SSRNetworkHelper.SendUTF8String(String.Format("{0}\n", kProtocolACKMessage), stream);
						string ackReply = SSRNetworkHelper.ReadUTF8Line(stream);
						Logger.Write("Negotiate recieved {0}", ackReply);
						if (ackReply.Equals(kProtocolACKMessage))
							return true;

						return false;
					}
				}

				return false;
			}
			catch (SocketException e)
			{
				Logger.Write("Couldn't connect to destination.", e);
			}
			catch (Exception e)
			{
				Logger.Write("Unexpected error while negotiating connection: {0}", e);
			}

			return false;
		}

		/// <summary>
		/// The server half of NegotiateConnection: announces, reads the client's announce and then
		/// its "OK", and acknowledges with "OK". A failure is answered with an ERROR reply.
		/// </summary>
		internal bool AcceptNegotiation()
		{
			try
			{
				NetworkStream stream = _client.GetStream();
				// With a read timeout set, a peer that stops sending makes ReadByte throw
				// IOException, which the inner catch answers with the timeout error.
				stream.ReadTimeout = kNegotiateTimeOut;
				SSRNetworkHelper.SendUTF8String(kProtocolAnnounce, stream);
				try
				{
					// If the header is not the protocol name, no version is read, and
					// IsValidProtocol judges whatever version is already stored.
					if (kProtocolName.Equals(SSRNetworkHelper.ReadUTF8Line(stream)))
						ReadProtocolVersion(SSRNetworkHelper.ReadUTF8Line(stream));
					if (!IsValidProtocol())
					{
						SSRNetworkHelper.SendUTF8String(kProtocolErrorBadVersion + "\n", stream);
						return false;
					}
					// A closed stream gives null here, which also fails the check and is answered
					// with the bad-acknowledgement error.
					if (!kProtocolACKMessage.Equals(SSRNetworkHelper.ReadUTF8Line(stream)))
					{
						SSRNetworkHelper.SendUTF8String(kProtocolErrorBadAck + "\n", stream);
						return false;
					}
				}
				catch (IOException)
				{
					SSRNetworkHelper.SendUTF8String(kProtocolErrorTimeOut + "\n", stream);
					return false;
				}
				// The timeout is lifted before the socket is handed on, so the messenger's later
				// reads wait without limit.
				stream.ReadTimeout = System.Threading.Timeout.Infinite;
				// Success depends only on whether the final "OK" could be written.
				return SSRNetworkHelper.SendUTF8String(String.Format("{0}\n", kProtocolACKMessage), stream);
			}
			catch (Exception e)
			{
				Logger.Write("Unexpected error while accepting connection: {0}", e);
			}

			return false;
		}

		private void ReadProtocolVersion(string protocolVersion)
		{
			// Unknown keys are skipped, and a key absent from the line keeps its earlier value. A
			// known key without "=" or with a non-numeric value throws, which both negotiate
			// methods catch.
			string[] protocolVersionParts = protocolVersion.Split(new char[] { ',' });
			foreach (string protocolVersionPair in protocolVersionParts)
			{
				string[] versionPair = protocolVersionPair.Split(new char[] { '=' });
				if (versionPair[0].Equals(kProtocolMajorVersionKey))
					_protocolVersion.MajorVersion = Int32.Parse(versionPair[1]);
				else if (versionPair[0].Equals(kProtocolMinorVersionKey))
					_protocolVersion.MinorVersion = Int32.Parse(versionPair[1]);
			}
		}

		private bool IsValidProtocol()
		{
			// Any major version other than 1 fails, as do minor versions 0 and 1, so versions 1.2
			// and above within major 1 pass.
			if (_protocolVersion.MajorVersion != 1)
				return false;

            if (_protocolVersion.MinorVersion < 2)
                return false;

			return true;
		}

		#region IDisposable interface

		public void Dispose()
		{
			Logger.Write("Disposing SSRConnection");

			CleanUpManagedResources();
			CleanUpNativeResources();

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// CleanUpManagedResources method
		/// </summary>
		/// <remarks>This method should be extended by objects that use managed resources</remarks>
		protected virtual void CleanUpManagedResources()
		{
			// Only string fields are cleared here. The socket is closed in CleanUpNativeResources,
			// which the finalizer also calls.
			_localMachineName = null;
			_localNetworkID = null;
			_remoteAddress = null;
			_remoteMachineName = null;
			_remoteNetworkID = null;
		}

		/// <summary>
		/// CleanUpNativeResources method
		/// </summary>
		/// <remarks>This method should be extended by objects that use native resources</remarks>
		protected virtual void CleanUpNativeResources()
		{
			if (_client != null)
				_client.Close();
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~SSRConnection()
		{
			CleanUpNativeResources();
		}
		#endregion IDisposable interface
	}
}
