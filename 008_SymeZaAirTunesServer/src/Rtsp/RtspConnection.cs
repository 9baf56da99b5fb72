using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SymeZa.AirTunes.Server.Rtsp.Apple;
using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server.Rtsp
{
	/// <summary>
	/// The RTSP session of one sender: reads its requests on a thread of its own, answers them, and
	/// hands what they carry to the delegate (ports, parameters, metadata) and to its events (AES
	/// key and IV). The session ends at TEARDOWN, when the sender closes the socket, or when the
	/// close signaler is signalled.
	/// </summary>
	internal class RtspConnection : IDisposable
	{
		private const string kPublicMethods = "ANNOUNCE, SETUP, RECORD, PAUSE, FLUSH, TEARDOWN, OPTIONS, GET_PARAMETER, SET_PARAMETER";

		private TcpClient mTcpClient;
		private SyncCloseSignaler mCloseSignaler;
		private RtspConnectionDelegate mDelegate;
		private RtspReader mReader;
		private ConnectionState mState = ConnectionState.ConnectionStateInit;
		private bool mAuthorized;
		private string mUserAgent;

		public event ReceivedPacket ReceivedPacket;
		public event EventHandler ConnectionClosed;
		public event EventHandler IsReady;
		public event ReceivedData ReceivedAESKey;
		public event ReceivedData ReceivedAESIV;

		public RtspConnection(TcpClient tcpClient, SyncCloseSignaler closeSignaler, RtspConnectionDelegate rtspDelegate)
		{
			mTcpClient = tcpClient;
			mCloseSignaler = closeSignaler;
			mDelegate = rtspDelegate;
			mReader = new RtspReader(tcpClient.GetStream(), closeSignaler);
		}

		/// <summary>
		/// Without a key there is no Apple-Challenge answer and no encrypted AES key.
		/// </summary>
		public Dictionary<string, string> RSAKey { get; set; }

		public string UserAgent
		{
			get { return mUserAgent; }
		}

		public void Run()
		{
			Thread thread = new Thread(RunThread);
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Closes the socket, which ends a read in progress; it does not wait for the session thread.
		/// </summary>
		public void Stop()
		{
			mTcpClient.Close();
		}

		private void RunThread()
		{
			try {
				bool keepGoing = true;
				while (keepGoing) {
					RtspRequest request = mReader.ReadRequest();
					if (ReceivedPacket != null) {
						ReceivedPacket(this);
					}
					keepGoing = HandleRequest(request);
				}
			} catch (Exception ex) {
				// SyncClosedException, AirTunesConnectionClosedException, a socket or protocol
				// error: each ends the session.
				if (!mCloseSignaler.ShouldClose) {
					Logger.SharedLogger.Write("RTSP session ended: {0}", ex.Message);
				}
			}
			mTcpClient.Close();
			if (!mCloseSignaler.ShouldClose && ConnectionClosed != null) {
				ConnectionClosed(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Answers one request; false once the session is over.
		/// </summary>
		private bool HandleRequest(RtspRequest request)
		{
			Logger.SharedLogger.Write("RTSP {0} {1}", request.Method, request.URI);
			Dictionary<string, string> headers = new Dictionary<string, string>();
			string cseq = request.GetHeaderValue("CSeq");
			if (cseq != null) {
				headers["CSeq"] = cseq;
			}
			if (request.GetHeaderValue("User-Agent") != null) {
				mUserAgent = request.GetHeaderValue("User-Agent");
			}

			// Once a request has passed, the session stays authorized.
			if (!mAuthorized) {
				mAuthorized = RtspAuthorizer.IsRequestAuthorized(request);
				if (!mAuthorized) {
					foreach (KeyValuePair<string, string> header in RtspAuthorizer.GenerateUnauthorizedHeaders()) {
						headers[header.Key] = header.Value;
					}
					SendResponse(401, "Unauthorized", headers, null);
					return true;
				}
			}

			string challenge = request.GetHeaderValue("Apple-Challenge");
			if (challenge != null && RSAKey != null) {
				IPAddress localAddress = ((IPEndPoint)mTcpClient.Client.LocalEndPoint).Address;
				headers["Apple-Response"] = RtspProcessor.ChallengeResponse(challenge, localAddress, RSAKey);
			}

			byte[] body = null;
			switch (request.Method) {
			case "OPTIONS":
				headers["Public"] = kPublicMethods;
				break;
			case "ANNOUNCE":
				HandleAnnounce(request);
				break;
			case "SETUP":
				if (!HandleSetup(request, headers)) {
					SendResponse(400, "Bad Request", headers, null);
					return true;
				}
				mState = ConnectionState.ConnectionStateReady;
				break;
			case "RECORD":
				bool wasRecording = mState == ConnectionState.ConnetionStateRecord;
				mState = ConnectionState.ConnetionStateRecord;
				if (!wasRecording && IsReady != null) {
					IsReady(this, EventArgs.Empty);
				}
				break;
			case "SET_PARAMETER":
				HandleSetParameter(request);
				break;
			case "GET_PARAMETER":
				// Volume in dB, the inverse of Connection's SetParameter.
				float volume = (mDelegate.GetPlaybackVolume() - 1.0f) * 30.0f;
				body = Encoding.UTF8.GetBytes(string.Format(CultureInfo.InvariantCulture, "volume: {0:0.000000}\r\n", volume));
				headers["Content-Type"] = "text/parameters";
				break;
			case "FLUSH":
				mDelegate.RTSPRequestFlush();
				break;
			case "PAUSE":
				break;
			case "TEARDOWN":
				SendResponse(200, "OK", headers, null);
				return false;
			default:
				SendResponse(501, "Not Implemented", headers, null);
				return true;
			}
			SendResponse(200, "OK", headers, body);
			return true;
		}

		/// <summary>
		/// Reads the SDP: frames per packet from fmtp, the AES key and IV, and the sender's name
		/// from the session information line.
		/// </summary>
		private void HandleAnnounce(RtspRequest request)
		{
			if (request.Body == null) {
				return;
			}
			byte[] aesKey = null, aesIV = null;
			foreach (string rawLine in request.BodyString.Split('\n')) {
				string line = rawLine.Trim();
				if (line.StartsWith("a=fmtp:", StringComparison.Ordinal)) {
					string[] fields = line.Split(' ');
					if (fields.Length > 1) {
						mDelegate.SetSamplesPerPacket(uint.Parse(fields[1], CultureInfo.InvariantCulture));
					}
				} else if (line.StartsWith("a=rsaaeskey:", StringComparison.Ordinal) && RSAKey != null) {
					aesKey = RtspProcessor.DecryptAESKey(line.Substring("a=rsaaeskey:".Length), RSAKey);
				} else if (line.StartsWith("a=aesiv:", StringComparison.Ordinal)) {
					aesIV = RtspProcessor.FromBase64(line.Substring("a=aesiv:".Length));
				} else if (line.StartsWith("i=", StringComparison.Ordinal)) {
					mDelegate.SetClientComputerName(line.Substring(2));
				}
			}
			// Key and IV go together: the audio is decrypted only with both.
			if (aesKey != null && aesIV != null) {
				if (ReceivedAESKey != null) {
					ReceivedAESKey(this, aesKey);
				}
				if (ReceivedAESIV != null) {
					ReceivedAESIV(this, aesIV);
				}
			}
		}

		/// <summary>
		/// Takes the sender's control and timing ports from the Transport header and answers with
		/// this end's audio, control and timing ports.
		/// </summary>
		private bool HandleSetup(RtspRequest request, Dictionary<string, string> headers)
		{
			string transport = request.GetHeaderValue("Transport");
			if (transport == null) {
				return false;
			}
			int remoteControlPort = 0, remoteTimingPort = 0;
			foreach (string part in transport.Split(';')) {
				if (part.StartsWith("control_port=", StringComparison.Ordinal)) {
					remoteControlPort = int.Parse(part.Substring("control_port=".Length), CultureInfo.InvariantCulture);
				} else if (part.StartsWith("timing_port=", StringComparison.Ordinal)) {
					remoteTimingPort = int.Parse(part.Substring("timing_port=".Length), CultureInfo.InvariantCulture);
				}
			}
			// The timing connection that GetLocalPorts reads is made by SetRemotePorts.
			int serverPort, controlPort, timingPort;
			if (!mDelegate.SetRemotePorts(remoteControlPort, remoteTimingPort) ||
				!mDelegate.GetLocalPorts(out serverPort, out controlPort, out timingPort)) {
				return false;
			}
			headers["Transport"] = string.Format(CultureInfo.InvariantCulture,
				"RTP/AVP/UDP;unicast;mode=record;server_port={0};control_port={1};timing_port={2}",
				serverPort, controlPort, timingPort);
			headers["Session"] = "1";
			return true;
		}

		/// <summary>
		/// text/parameters lines ("volume: -20.0") go to the delegate one by one; DAAP metadata and
		/// artwork go as they are.
		/// </summary>
		private void HandleSetParameter(RtspRequest request)
		{
			string contentType = request.GetHeaderValue("Content-Type");
			if (request.Body == null || contentType == null) {
				return;
			}
			if (contentType == "text/parameters") {
				foreach (string line in request.BodyString.Split('\n')) {
					int colonIndex = line.IndexOf(':');
					if (colonIndex > 0) {
						mDelegate.SetParameter(line.Substring(0, colonIndex).Trim(), line.Substring(colonIndex + 1).Trim());
					}
				}
			} else if (contentType == "application/x-dmap-tagged") {
				mDelegate.SetMetadata(RtspProcessor.MetadataFromDaap(request.Body));
			} else if (contentType.StartsWith("image/", StringComparison.Ordinal)) {
				mDelegate.SetMetadataImage(Convert.ToBase64String(request.Body), contentType);
			}
		}

		private void SendResponse(int statusCode, string reason, Dictionary<string, string> headers, byte[] body)
		{
			StringBuilder builder = new StringBuilder();
			builder.AppendFormat(CultureInfo.InvariantCulture, "RTSP/1.0 {0} {1}\r\n", statusCode, reason);
			if (body != null) {
				headers["Content-Length"] = body.Length.ToString(CultureInfo.InvariantCulture);
			}
			foreach (KeyValuePair<string, string> header in headers) {
				builder.AppendFormat(CultureInfo.InvariantCulture, "{0}: {1}\r\n", header.Key, header.Value);
			}
			builder.Append("\r\n");
			MemoryStream data = new MemoryStream();
			byte[] head = Encoding.UTF8.GetBytes(builder.ToString());
			data.Write(head, 0, head.Length);
			if (body != null) {
				data.Write(body, 0, body.Length);
			}
			mTcpClient.GetStream().Write(data.ToArray(), 0, (int)data.Length);
		}

		public void Dispose()
		{
			mTcpClient.Close();
		}
	}
}
