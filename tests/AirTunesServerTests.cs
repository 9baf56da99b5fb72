/*
 * Tests of the AirTunes receiver's Server, driven the way a sender drives it. One fixture per test
 * class starts a Server, runs it through a TestInvoker thread and learns its port by browsing for
 * its Zeroconf service. RtspTestClient writes RTSP requests by hand over TCP and parses the
 * replies. Each test opens its own session and reads the fixture's newest RecordingPlayer to see
 * what the server did with the audio settings. Tests that change shared state switch it back off
 * in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mono.Zeroconf;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using SymeZa.AirTunes.Server;
using Xunit;

namespace SymeZa.Tests {

    // Runs what it is handed on a thread of its own, as the receiver's UI thread does.
    internal sealed class TestInvoker : ISynchronizeInvoke {
        /// <summary>
        /// Actions wait here until the thread takes them. GetConsumingEnumerable blocks while the
        /// queue is empty, so the thread idles rather than spins.
        /// </summary>
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        readonly Thread _thread;

        public TestInvoker() {
            // Each queued action runs here, one at a time, in the order it was added. The thread
            // is a background thread so it never keeps the test process alive.
            _thread = new Thread(() => { foreach(var action in _queue.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// Any thread but the queue's own must go through the queue.
        /// </summary>
        public bool InvokeRequired => Thread.CurrentThread != _thread;

        /// <summary>
        /// The Task of a TaskCompletionSource serves as the IAsyncResult. It ends with the
        /// delegate's return value, or with the exception it threw.
        /// </summary>
        public IAsyncResult BeginInvoke(Delegate method, object[] args) {
            var done = new TaskCompletionSource<object>();
            _queue.Add(() => {
                try { done.SetResult(method.DynamicInvoke(args)); } catch(Exception e) { done.SetException(e); }
            });
            return done.Task;
        }

        /// <summary>
        /// Result blocks until the queued action has run. It rethrows a stored exception wrapped in
        /// an AggregateException.
        /// </summary>
        public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;

        /// <summary>
        /// On the queue's own thread the call runs directly. Queuing it there and waiting would
        /// block the one thread that could run it.
        /// </summary>
        public object Invoke(Delegate method, object[] args) => InvokeRequired ? EndInvoke(BeginInvoke(method, args)) : method.DynamicInvoke(args);
    }

    /// <summary>
    /// Records what the server asks of a player. Volume starts at -1 and Adjustment at NaN, so a
    /// test can wait for and tell apart the values the server sets.
    /// </summary>
    internal sealed class RecordingPlayer : ISyncedAudioPlayer {
        public volatile float Volume = -1;
        public double Adjustment = double.NaN;
        public volatile bool Stopped;
        public void Flush() { }
        public readonly ConcurrentQueue<byte[]> Played = new ConcurrentQueue<byte[]>();
        public void Play(byte[] data, double time) => Played.Enqueue(data);
        public float PlaybackVolume { get => Volume; set => Volume = value; }
        public void StartPlay() { }
        public void StopPlay() { }
        /// <summary>
        /// A double field can't be volatile, so the write goes through Interlocked for the test
        /// thread polling Adjustment.
        /// </summary>
        public double TimeAdjustment { set => Interlocked.Exchange(ref Adjustment, value); }
        public void Reset() { }
        public void Stop() => Stopped = true;
        public void Run() { }
    }

    // One server for the class, found as a sender finds it: through its Zeroconf registration.
    public sealed class AirTunesServerFixture : IDisposable, ISyncedAudioPlayerFactory {
        internal readonly TestInvoker Invoker = new TestInvoker();
        public readonly Server Server;
        public int Port { get; private set; }
        readonly List<RecordingPlayer> Players = new List<RecordingPlayer>();
        /// <summary>
        /// A fresh folder per fixture, so registrations left by other runs are not browsed. Dispose
        /// deletes it with its contents.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public AirTunesServerFixture() {
            // Set before the Server is created and registers.
            Environment.SetEnvironmentVariable("SYMEZA_ZEROCONF_DIR", _folder);
            Properties.HostName = "Test Speakers";
            // The fixture passes itself as the player factory, so every player the server makes is
            // recorded.
            Server = new Server(this, 64);
            Server.Run(Invoker);
            // The port comes from the resolved registration, so the tests reach the server where a
            // sender would. Construction fails if the service is not found within 10 s.
            Port = AirTunesServerTests.Resolved("_airfoilspeaker._tcp.").UPort;
        }

        /// <summary>
        /// Server threads call this while tests read LastPlayer, hence the lock.
        /// </summary>
        public ISyncedAudioPlayer CreateSyncedAudioPlayer(ICloseSignaler closeSignaler) {
            var player = new RecordingPlayer();
            lock(Players) Players.Add(player);
            return player;
        }

        /// <summary>
        /// xUnit runs one class's tests one at a time, so the newest player belongs to the current
        /// test's session. Reading it before any player exists throws.
        /// </summary>
        internal RecordingPlayer LastPlayer { get { lock(Players) return Players[Players.Count - 1]; } }

        public void Dispose() {
            // Stop runs on the invoker thread, the one Run was handed, before the server is
            // disposed.
            Invoker.Invoke((Action)Server.Stop, null);
            Server.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    // A sender's end of an RTSP session, written here.
    internal sealed class RtspTestClient : IDisposable {
        readonly TcpClient _client = new TcpClient();
        readonly Stream _stream;
        /// <summary>
        /// Counts requests; each Send increments it and checks that the reply echoes it.
        /// </summary>
        int _cseq;

        public RtspTestClient(int port) {
            _client.Connect(IPAddress.Loopback, port);
            _client.ReceiveTimeout = 10000;
            _stream = _client.GetStream();
        }

        public string Body;

        // Returns the status code; the headers into `headers`.
        public int Send(string method, string uri, out Dictionary<string, string> headers, string contentType = null, byte[] body = null, params string[] extra) {
            var request = new StringBuilder($"{method} {uri} RTSP/1.0\r\nCSeq: {++_cseq}\r\nUser-Agent: iTunes/12.0 (Test)\r\n");
            for(int i = 0; i + 1 < extra.Length; i += 2) request.Append($"{extra[i]}: {extra[i + 1]}\r\n");
            if(body != null) request.Append($"Content-Type: {contentType}\r\nContent-Length: {body.Length}\r\n");
            var head = Encoding.UTF8.GetBytes(request.Append("\r\n").ToString());
            _stream.Write(head, 0, head.Length);
            if(body != null) _stream.Write(body, 0, body.Length);

            var lines = new List<string>();
            var line = new List<byte>();
            // Stops once the last line read is empty, the blank line after the headers; the first
            // pass runs because no line has been read yet.
            while(lines.Count == 0 || lines[lines.Count - 1].Length > 0) {
                int b = _stream.ReadByte();
                if(b < 0) throw new IOException("closed");
                if(b == '\n') { lines.Add(Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r')); line.Clear(); } else line.Add((byte)b);
            }
            headers = new Dictionary<string, string>();
            // Skips the status line at the front and the blank line at the end.
            foreach(var header in lines.GetRange(1, lines.Count - 2)) {
                int colon = header.IndexOf(": ");
                headers[header.Substring(0, colon)] = header.Substring(colon + 2);
            }
            Assert.Equal(_cseq.ToString(), headers["CSeq"]);
            var content = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
            for(int read = 0; read < content.Length; ) read += _stream.Read(content, read, content.Length - read);
            Body = Encoding.UTF8.GetString(content);
            return int.Parse(lines[0].Split(' ')[1]);
        }

        /// <summary>
        /// Shorthand for requests on the default session URI, with an optional text body sent as
        /// UTF-8.
        /// </summary>
        public int Send(string method, string uri = "rtsp://127.0.0.1/1", string contentType = null, string body = null) =>
            Send(method, uri, out _, contentType, body == null ? null : Encoding.UTF8.GetBytes(body));

        public void Dispose() => _client.Close();
    }

    public class AirTunesServerTests : IClassFixture<AirTunesServerFixture> {
        /// <summary>
        /// The i= line carries "Test Sender", which the first test expects back as the connection's
        /// HumanReadablePeerName.
        /// </summary>
        internal const string Sdp = "v=0\r\no=iTunes 1 0 IN IP4 127.0.0.1\r\ns=iTunes\r\ni=Test Sender\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\n" +
                           "m=audio 0 RTP/AVP 96\r\na=rtpmap:96 AppleLossless\r\na=fmtp:96 352 0 16 40 10 14 2 255 0 0 44100\r\n";
        readonly AirTunesServerFixture _fixture;

        public AirTunesServerTests(AirTunesServerFixture fixture) {
            _fixture = fixture;
        }

        // The first service of that type, resolved, as a sender finds it.
        internal static IResolvableService Resolved(string regType) {
            using(var found = new BlockingCollection<IResolvableService>())
            using(var browser = new ServiceBrowser()) {
                browser.ServiceAdded += (s, e) => { e.Service.Resolve(); found.Add(e.Service); };
                browser.Browse(AddressProtocol.Any, regType, "local.");
                Assert.True(found.TryTake(out var service, 10000), regType + " was not found");
                return service;
            }
        }

        /// <summary>
        /// Polls every 20 ms and fails the test after 10 s.
        /// </summary>
        internal static void WaitFor(Func<bool> condition) {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while(!condition()) {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(20);
            }
        }

        // SETUP with the sender's control and timing sockets; returns this end's ports by name.
        internal static Dictionary<string, int> Setup(RtspTestClient client, UdpClient control, UdpClient timing) {
            var transport = $"RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port={((IPEndPoint)control.Client.LocalEndPoint).Port};timing_port={((IPEndPoint)timing.Client.LocalEndPoint).Port}";
            Assert.Equal(200, client.Send("SETUP", "rtsp://127.0.0.1/1", out var headers, null, null, "Transport", transport));
            var ports = new Dictionary<string, int>();
            foreach(var part in headers["Transport"].Split(';'))
                if(part.Contains("_port=")) ports[part.Split('=')[0]] = int.Parse(part.Split('=')[1]);
            return ports;
        }

        [Fact]
        public void SessionIsAnsweredReadiesTheConnectionAndSetsTheVolume() {
            Connection ready = null, stopped = null;
            ConnectionEventHandler onReady = (s, e) => ready = e.Connection, onStop = (s, e) => stopped = e.Connection;
            // The server is shared by the whole class, so these handlers are removed in finally.
            _fixture.Server.ConnectionReady += onReady;
            _fixture.Server.ConnectionDidStop += onStop;
            try {
                using(var client = new RtspTestClient(_fixture.Port))
                using(var control = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                using(var timing = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
                    Assert.Equal(200, client.Send("OPTIONS", "*", out var options));
                    Assert.Contains("SET_PARAMETER", options["Public"]);
                    Assert.False(options.ContainsKey("Apple-Response"));
                    // Taken after OPTIONS, by which time the connection's player exists.
                    var player = _fixture.LastPlayer;

                    Assert.Equal(200, client.Send("ANNOUNCE", contentType: "application/sdp", body: Sdp));
                    var ports = Setup(client, control, timing);
                    Assert.True(ports["server_port"] > 0 && ports["control_port"] > 0 && ports["timing_port"] > 0);
                    // SETUP alone does not raise ConnectionReady; RECORD does.
                    Assert.Null(ready);
                    Assert.Equal(200, client.Send("RECORD"));
                    WaitFor(() => ready != null);
                    Assert.Equal("iTunes/12.0 (Test)", ready.UserAgent);
                    Assert.Equal("Test Sender", ready.HumanReadablePeerName);

                    Assert.Equal(200, client.Send("SET_PARAMETER", contentType: "text/parameters", body: "volume: -15.000000\r\n"));
                    // The test expects volume -15 to give 0.5, to three decimal places.
                    Assert.Equal(0.5f, player.Volume, 3);
                    Assert.Equal(200, client.Send("GET_PARAMETER", contentType: "text/parameters", body: "volume\r\n"));
                    Assert.Equal("volume: -15.000000\r\n", client.Body);

                    // TEARDOWN must raise ConnectionDidStop for the same connection, stop its
                    // player and drop it from Connections.
                    Assert.Equal(200, client.Send("TEARDOWN"));
                    WaitFor(() => stopped != null);
                    Assert.Same(ready, stopped);
                    Assert.True(player.Stopped);
                    Assert.DoesNotContain(ready, _fixture.Server.Connections);
                }
            } finally {
                _fixture.Server.ConnectionReady -= onReady;
                _fixture.Server.ConnectionDidStop -= onStop;
            }
        }

        [Fact]
        public void SyncPacketOnTheControlPortSetsThePlayersTimeAdjustment() {
            using(var client = new RtspTestClient(_fixture.Port))
            using(var control = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using(var timing = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
                Assert.Equal(200, client.Send("ANNOUNCE", contentType: "application/sdp", body: Sdp));
                var player = _fixture.LastPlayer;
                var ports = Setup(client, control, timing);

                // Timestamp 441000 (10 s of samples) plays at the sender's clock 4.5 s (NTP, from 1900), next 441352.
                var sync = new byte[] { 0x80, 0xD4, 0x00, 0x07, 0x00, 0x06, 0xBA, 0xA8, 0x83, 0xAA, 0x7E, 0x84, 0x80, 0x00, 0x00, 0x00, 0x00, 0x06, 0xBC, 0x08 };
                // Sent to the control port that the server's SETUP reply named.
                control.Send(sync, sync.Length, new IPEndPoint(IPAddress.Loopback, ports["control_port"]));
                // No timing answers, so no clock delta: 10 s - 4.5 s less the player's 0.25 s latency.
                WaitFor(() => !double.IsNaN(player.Adjustment));
                Assert.Equal(5.25, player.Adjustment, 6);
                client.Send("TEARDOWN");
            }
        }

        /// <summary>
        /// Builds the digest answer: HA1 = MD5("iTunes:raop:" + password), HA2 = MD5("OPTIONS:*"),
        /// response = MD5(HA1:nonce:HA2), each as upper-case hex. HA2 is fixed to OPTIONS on "*",
        /// so this answers only those requests.
        /// </summary>
        static string Digest(string password, string nonce) {
            Func<string, string> md5 = text => BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
            return $"Digest username=\"iTunes\", realm=\"raop\", nonce=\"{nonce}\", uri=\"*\", response=\"{md5(md5("iTunes:raop:" + password) + ":" + nonce + ":" + md5("OPTIONS:*"))}\"";
        }

        [Fact]
        public void PasswordProtectedServerWantsTheRightDigestOnce() {
            // Properties are static and shared by every test. The finally block turns protection
            // off again.
            Properties.Password = "secret";
            Properties.PasswordEnabled = true;
            try {
                using(var client = new RtspTestClient(_fixture.Port)) {
                    Assert.Equal(401, client.Send("OPTIONS", "*", out var challenge));
                    // For `Digest realm="raop", nonce="N"`, splitting on quotes gives "Digest
                    // realm=", "raop", ", nonce=", "N", so index 3 is the nonce. The StartsWith
                    // check confirms realm comes first.
                    var nonce = challenge["WWW-Authenticate"].Split('"')[3];
                    Assert.StartsWith("Digest realm=\"raop\"", challenge["WWW-Authenticate"]);
                    Assert.Equal(401, client.Send("OPTIONS", "*", out _, null, null, "Authorization", Digest("wrong", nonce)));
                    Assert.Equal(200, client.Send("OPTIONS", "*", out _, null, null, "Authorization", Digest("secret", nonce)));
                    // Once the right digest has been accepted, later requests in the session need
                    // no Authorization header.
                    Assert.Equal(200, client.Send("ANNOUNCE", contentType: "application/sdp", body: Sdp));
                    client.Send("TEARDOWN");
                    // A new session authorizes with a nonce it was given, once: not a used one, nor one of its own.
                    using(var again = new RtspTestClient(_fixture.Port)) {
                        Assert.Equal(401, again.Send("OPTIONS", "*", out _, null, null, "Authorization", Digest("secret", nonce)));
                        Assert.Equal(401, again.Send("OPTIONS", "*", out _, null, null, "Authorization", Digest("secret", "0123456789ABCDEF")));
                    }
                }
            } finally {
                Properties.PasswordEnabled = false;
            }
        }

        [Fact]
        public void WithAnRSAKeyTheChallengeIsSignedAndTheAESKeyDecrypted() {
            RSAParameters key;
            // A fresh 1024-bit key. Its private exponent, public exponent and modulus are handed
            // to the server as base64 strings.
            using(var rsa = new RSACryptoServiceProvider(1024)) key = rsa.ExportParameters(true);
            var modulus = new Org.BouncyCastle.Math.BigInteger(1, key.Modulus);
            var exponent = new Org.BouncyCastle.Math.BigInteger(1, key.Exponent);
            _fixture.Server.RSAKey = new Dictionary<string, string> {
                { "d", Convert.ToBase64String(key.D) }, { "e", Convert.ToBase64String(key.Exponent) }, { "n", Convert.ToBase64String(key.Modulus) } };
            try {
                using(var client = new RtspTestClient(_fixture.Port)) {
                    var challenge = new byte[16];
                    // Seeded, so the challenge is the same on every run. It is sent as base64 with
                    // its padding trimmed.
                    new Random(1).NextBytes(challenge);
                    Assert.Equal(200, client.Send("OPTIONS", "*", out var headers, null, null, "Apple-Challenge", Convert.ToBase64String(challenge).TrimEnd('=')));

                    // Restores the padding the server trimmed. A 128-byte answer is 171 unpadded
                    // characters, 171 % 4 = 3, so (4 - 3) % 4 = 1 '=' is added.
                    var answer = Convert.FromBase64String(headers["Apple-Response"] + new string('=', (4 - headers["Apple-Response"].Length % 4) % 4));
                    // Opening the answer with the public key under PKCS#1 v1.5 recovers the signed
                    // block: 32 bytes, starting with the 16 challenge bytes and then the IPv4
                    // address 127.0.0.1.
                    var verifier = new Pkcs1Encoding(new RsaEngine());
                    verifier.Init(false, new RsaKeyParameters(false, modulus, exponent));
                    var signed = verifier.ProcessBlock(answer, 0, answer.Length);
                    Assert.Equal(32, signed.Length);
                    Assert.Equal(challenge, new ArraySegment<byte>(signed, 0, 16));
                    Assert.Equal(new byte[] { 127, 0, 0, 1 }, new ArraySegment<byte>(signed, 16, 4));

                    // An all-zero AES key is encrypted under OAEP with the public key and sent in
                    // the SDP with an all-zero IV. ANNOUNCE must still answer 200.
                    var encrypter = new OaepEncoding(new RsaEngine());
                    encrypter.Init(true, new RsaKeyParameters(false, modulus, exponent));
                    var aesKey = encrypter.ProcessBlock(new byte[16], 0, 16);
                    var sdp = Sdp + $"a=rsaaeskey:{Convert.ToBase64String(aesKey).TrimEnd('=')}\r\na=aesiv:{Convert.ToBase64String(new byte[16]).TrimEnd('=')}\r\n";
                    Assert.Equal(200, client.Send("ANNOUNCE", contentType: "application/sdp", body: sdp));
                    client.Send("TEARDOWN");
                }
            } finally {
                // Clears the key so the other tests run without one.
                _fixture.Server.RSAKey = null;
            }
        }
    }
}
