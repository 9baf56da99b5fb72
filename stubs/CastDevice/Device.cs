// Stand-in for a cast device running the CastPlay receiver app, on this machine only: the cast channel
// (TLS with a self-signed certificate made at start, length-prefixed protobuf CastMessage frames) on a
// port of 127.0.0.1, registered as `_googlecast._tcp.` through Zeroconf. It answers PING, LAUNCH,
// GET_STATUS and STOP, opens the audio websocket that CastPlay's CONNECT names, answers its TIMESTAMP
// requests from a 48 kHz clock, and keeps every message it receives. It plays nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Extensions.Api.CastChannel;
using Google.Protobuf;
using Mono.Zeroconf;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SymeZa.Cytokine;

namespace CastDevice
{
	public class Device : IDisposable
	{
		const int SampleRate = 48000;

		readonly string _name;
		readonly X509Certificate2 _certificate;
		readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
		readonly RegisterService _registration = new RegisterService();
		readonly Stopwatch _clock = new Stopwatch();
		WebSocketSharp.WebSocket _socket;
		string _appID;
		string _sessionID;

		/// <summary>The cast channel messages received, in order.</summary>
		public readonly List<CastMessage> Messages = new List<CastMessage>();
		/// <summary>The JSON part of each audio socket message received, in order.</summary>
		public readonly List<JObject> SocketMessages = new List<JObject>();
		/// <summary>The samples of every AUDIO_LPCM message, 16-bit stereo, in host order.</summary>
		public readonly List<short> Audio = new List<short>();

		public Device(string name)
		{
			_name = name;
			_certificate = SelfSignedCertificate(name);
		}

		public int Port
		{
			get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// Listens, and registers the device with its name, identifier and model.
		/// </summary>
		public void Start()
		{
			_listener.Start();
			new Thread(Accept) { IsBackground = true, Name = "Cast device " + _name }.Start();
			var txt = new TxtRecord();
			txt.Add("id", Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N")));
			txt.Add("fn", Encoding.UTF8.GetBytes(_name));
			txt.Add("md", Encoding.UTF8.GetBytes("Cast stand-in"));
			_registration.Name = "Cast-" + Guid.NewGuid().ToString("N");
			_registration.RegType = "_googlecast._tcp.";
			_registration.ReplyDomain = "local.";
			_registration.Port = (short)Port;
			_registration.TxtRecord = txt;
			_registration.Register();
		}

		void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = _listener.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (Exception)
			{
				// Stopped.
			}
		}

		void Serve(TcpClient client)
		{
			try
			{
				using (client)
				using (var tls = new SslStream(client.GetStream()))
				{
					tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
					byte[] size;
					while ((size = ReadFully(tls, 4)) != null)
					{
						CastMessage message = CastMessage.Parser.ParseFrom(ReadFully(tls, size[0] << 24 | size[1] << 16 | size[2] << 8 | size[3]));
						lock (Messages)
							Messages.Add(message);
						Answer(tls, message);
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Cast device {0}: {1}", _name, ex.Message);
			}
		}

		static byte[] ReadFully(Stream stream, int count)
		{
			var buffer = new byte[count];
			for (int done = 0, read; done < count; done += read)
				if ((read = stream.Read(buffer, done, count - done)) <= 0)
					return null;
			return buffer;
		}

		void Answer(Stream tls, CastMessage message)
		{
			JObject payload = JObject.Parse(message.PayloadUtf8);
			var reply = new JObject { ["requestId"] = payload["requestId"] };
			switch ((string)payload["type"])
			{
				case "PING":
					reply = new JObject { ["type"] = "PONG" };
					break;
				case "LAUNCH":
					_appID = (string)payload["appId"];
					_sessionID = Guid.NewGuid().ToString();
					reply["type"] = "RECEIVER_STATUS";
					reply["status"] = Status();
					break;
				case "GET_STATUS":
					reply["type"] = "RECEIVER_STATUS";
					reply["status"] = Status();
					break;
				case "STOP":
					_sessionID = null;
					_socket?.Close();
					reply["type"] = "RECEIVER_STATUS";
					reply["status"] = Status();
					break;
				case "CONNECT":
					if (message.Namespace == CCMessage.NAMESPACE_RACASTPLAY)
						OpenSocket((string)payload["url"]);
					return;
				default:
					return;
			}
			var answer = new CastMessage
			{
				SourceId = message.DestinationId,
				DestinationId = message.SourceId,
				Namespace = message.Namespace,
				PayloadUtf8 = reply.ToString(Newtonsoft.Json.Formatting.None)
			};
			byte[] body = answer.ToByteArray();
			tls.Write(new[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length }, 0, 4);
			tls.Write(body, 0, body.Length);
		}

		/// <summary>
		/// The status holds only the applications list; a real receiver's status also carries its
		/// volume.
		/// </summary>
		JObject Status()
		{
			var applications = new JArray();
			if (_sessionID != null)
				applications.Add(new JObject
				{
					["appId"] = _appID,
					["displayName"] = "CastPlay",
					["sessionId"] = _sessionID,
					["transportId"] = "web-" + _sessionID,
					["namespaces"] = new JArray(new JObject { ["name"] = CCMessage.NAMESPACE_RACASTPLAY })
				});
			return new JObject { ["applications"] = applications };
		}

		void OpenSocket(string url)
		{
			_socket = new WebSocketSharp.WebSocket(url);
			_socket.OnMessage += (sender, e) => Received(e.RawData);
			_clock.Restart();
			_socket.Connect();
		}

		/// <summary>
		/// A socket message: a 16-byte header (version, total size, JSON length, payload length, big
		/// endian), the JSON padded to 4 bytes, then the payload.
		/// </summary>
		void Received(byte[] data)
		{
			int jsonLength = BigEndian(data, 8), payloadLength = BigEndian(data, 12);
			JObject json = JObject.Parse(Encoding.UTF8.GetString(data, 16, jsonLength));
			lock (SocketMessages)
				SocketMessages.Add(json);
			int payload = 16 + (jsonLength + 3) / 4 * 4;
			switch ((string)json["type"])
			{
				case "TIMESTAMP":
					long now = _clock.ElapsedTicks * SampleRate / Stopwatch.Frequency;
					_socket.Send(new JObject { ["type"] = "TIMESTAMP", ["sequenceID"] = json["sequenceID"], ["timestamp"] = now }.ToString());
					break;
				case "AUDIO_LPCM":
					lock (Audio)
						for (int i = payload; i + 1 < payload + payloadLength; i += 2)
							Audio.Add((short)(data[i] << 8 | data[i + 1]));
					break;
			}
		}

		static int BigEndian(byte[] data, int offset)
		{
			return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
		}

		static X509Certificate2 SelfSignedCertificate(string name)
		{
			var random = new SecureRandom();
			var keys = new RsaKeyPairGenerator();
			keys.Init(new KeyGenerationParameters(random, 2048));
			AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
			var generator = new X509V3CertificateGenerator();
			var subject = new X509Name("CN=" + name);
			generator.SetSerialNumber(BigInteger.One);
			generator.SetIssuerDN(subject);
			generator.SetSubjectDN(subject);
			generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
			generator.SetPublicKey(pair.Public);
			var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));
			Pkcs12Store store = new Pkcs12StoreBuilder().Build();
			store.SetKeyEntry(name, new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(certificate) });
			var pfx = new MemoryStream();
			store.Save(pfx, "cast".ToCharArray(), random);
			return new X509Certificate2(pfx.ToArray(), "cast", X509KeyStorageFlags.Exportable);
		}

		public void Dispose()
		{
			_registration.Dispose();
			_listener.Stop();
			_socket?.Close();
		}
	}
}
