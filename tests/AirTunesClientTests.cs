using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using PlistCS;
using SymeZa.AirTunes;
using SymeZa.AirTunes.Net;
using Xunit;

namespace SymeZa.Tests {

    // The sender's building blocks (009): its timing replies, PIN pairing and track metadata.
    public class AirTunesClientTests {

        [Fact]
        public void TimingListenerAnswersTimingRequestsAndStops() {
            // The listener is shared by the process and ends with Stop: it runs in a process of its own.
            var code = Program.Run(new[] { "timing" }, out var output);
            // The child's output is shown when it fails.
            Assert.True(code == 0, output);
        }

        // In the child process (see Program): a receiver's timing request, over IPv4 and IPv6 loopback.
        internal static int Timing() {
            var listener = TimingListener.SharedListener();
            // IPv6 is tried only where the OS supports it.
            var addresses = Socket.OSSupportsIPv6 ? new[] { IPAddress.Loopback, IPAddress.IPv6Loopback } : new[] { IPAddress.Loopback };
            foreach(var address in addresses) {
                using(var client = new UdpClient(new IPEndPoint(address, 0))) {
                    // A missing reply makes Receive throw after 5 s instead of hanging the test.
                    client.Client.ReceiveTimeout = 5000;
                    // Only the first two bytes, bytes 4 to 7 and the send time at 24 to 31 are
                    // set; the rest stay zero.
                    var request = new byte[32];
                    request[0] = 0x80;
                    request[1] = 0xD2;
                    new byte[] { 0x00, 0x02, 0x19, 0xD8 }.CopyTo(request, 4);
                    new byte[] { 0xC5, 0x06, 0x95, 0xB0, 0xEF, 0xBD, 0x58, 0x35 }.CopyTo(request, 24);
                    client.Send(request, request.Length, new IPEndPoint(address, listener.Port));

                    var from = new IPEndPoint(address, 0);
                    var reply = client.Receive(ref from);
                    Assert.Equal(32, reply.Length);
                    Assert.Equal(0xD3, reply[1]);
                    Assert.Equal(request.Skip(4).Take(4), reply.Skip(4).Take(4));
                    // Our send time comes back as the reference; received and sent are its own clock.
                    Assert.Equal(request.Skip(24), reply.Skip(8).Take(8));
                    // The received and sent stamps must be equal and nonzero.
                    Assert.Equal(reply.Skip(16).Take(8), reply.Skip(24));
                    Assert.NotEqual(new byte[8], reply.Skip(16).Take(8));
                }
            }
            // Run as a task so that a hung Stop fails the assertion instead of blocking the test.
            Assert.True(Task.Run(() => listener.Stop()).Wait(5000), "Stop did not return");
            return 0;
        }

        const string User = "366B4165DD64AD3A", Pin = "3939";
        static readonly Srp6GroupParameters Group = Srp6StandardGroups.rfc5054_2048;
        static readonly byte[] Salt = Encoding.ASCII.GetBytes("salt for pairing");

        /// <summary>
        /// DoFinal resets the digest; each call here is given a new one anyway.
        /// </summary>
        static byte[] Hash(IDigest digest, params byte[][] parts) {
            foreach(var part in parts) {
                digest.BlockUpdate(part, 0, part.Length);
            }
            var result = new byte[digest.GetDigestSize()];
            digest.DoFinal(result, 0);
            return result;
        }

        // The speaker's side of SRP, from the same PIN: its credentials B and, given A, the session key K.
        static Srp6Server Speaker(SecureRandom random, byte[] salt) {
            var verifiers = new Srp6VerifierGenerator();
            verifiers.Init(Group, new Sha1Digest());
            var server = new Srp6Server();
            // The verifier comes from the salt, user and PIN, with SHA-1.
            server.Init(Group, verifiers.GenerateVerifier(salt, Encoding.UTF8.GetBytes(User), Encoding.UTF8.GetBytes(Pin)), new Sha1Digest(), random);
            return server;
        }

        static byte[] SessionKey(Srp6Server speaker, byte[] A) {
            // S as unsigned bytes; K is SHA-1(S‖00000000) followed by SHA-1(S‖00000001), 20 + 20 =
            // 40 bytes.
            var S = speaker.CalculateSecret(new BigInteger(1, A)).ToByteArrayUnsigned();
            return Hash(new Sha1Digest(), S, new byte[4]).Concat(Hash(new Sha1Digest(), S, new byte[] { 0, 0, 0, 1 })).ToArray();
        }

        // The client's proof M1 that the speaker expects.
        static byte[] Proof(byte[] A, byte[] B, byte[] K, byte[] salt) {
            // H(N) XOR H(g), byte by byte; both are 20-byte SHA-1 digests.
            var ng = Hash(new Sha1Digest(), Group.N.ToByteArrayUnsigned());
            var g = Hash(new Sha1Digest(), Group.G.ToByteArrayUnsigned());
            for(int i = 0; i < ng.Length; i++) {
                ng[i] ^= g[i];
            }
            // M1 = H(H(N) XOR H(g), H(user), salt, A, B, K).
            return Hash(new Sha1Digest(), ng, Hash(new Sha1Digest(), Encoding.UTF8.GetBytes(User)), salt, A, B, K);
        }

        static byte[] AesKey(string salt, byte[] K) {
            // SHA-512 of the label and then K; its first 16 bytes give an AES-128 key or IV.
            return Hash(new Sha512Digest(), Encoding.UTF8.GetBytes(salt), K).Take(16).ToArray();
        }

        [Theory]
        [InlineData("salt for pairing")]
        [InlineData("\0salt for pairing")]
        public void PinPairingSealsTheClientKeyForTheSpeaker(string saltText) {
            // A salt may start with a zero byte (one in 256 do): it is hashed whole all the same.
            var salt = Encoding.ASCII.GetBytes(saltText);
            // Rounds whose key starts with a zero byte are passed over (a key of another length).
            for(int round = 0; round < 100; round++) {
                var setup = new PairSetup(User, Pin, BitConverter.GetBytes(round));
                Assert.Equal("pin", ((Dictionary<string, object>)Plist.readPlist(setup.stageOneData()))["method"]);

                var speaker = Speaker(new SecureRandom(), salt);
                var B = speaker.GenerateServerCredentials().ToByteArrayUnsigned();
                // The speaker sends B and the salt; the client's answer carries A as "pk" and M1
                // as "proof".
                var answer = (Dictionary<string, object>)Plist.readPlist(setup.stageTwoData(Plist.writeBinary(new Dictionary<string, object> { { "pk", B }, { "salt", salt } })));
                var A = (byte[])answer["pk"];
                var K = SessionKey(speaker, A);
                if(K[0] == 0) {
                    continue;
                }
                var M1 = Proof(A, B, K, salt);
                Assert.Equal(M1, (byte[])answer["proof"]);

                // Our proof accepted, the client sends its long-term key, sealed with a key derived from K.
                var sealedKey = (Dictionary<string, object>)Plist.readPlist(setup.stageThreeData(Plist.writeBinary(new Dictionary<string, object> { { "proof", Hash(new Sha1Digest(), A, M1, K) } })));
                var iv = AesKey("Pair-Setup-AES-IV", K);
                // Adds one to the IV as a big-endian number, carrying: …00 FF becomes …01 00.
                for(int i = iv.Length; --i >= 0 && ++iv[i] == 0;) { }
                var cipher = CipherUtilities.GetCipher("AES/GCM/NoPadding");
                // A 128-bit tag. BouncyCastle's GCM expects the tag after the ciphertext, hence
                // the concatenation below.
                cipher.Init(false, new AeadParameters(ParameterUtilities.CreateKeyParameter("AES", AesKey("Pair-Setup-AES-Key", K)), 128, iv));
                Assert.Equal(setup.ltpk, cipher.DoFinal(((byte[])sealedKey["epk"]).Concat((byte[])sealedKey["authTag"]).ToArray()));
                return;
            }
            // Reached only if all 100 keys started with a zero byte.
            Assert.Fail("no round to check");
        }

        [Fact]
        public void SrpSessionKeyWhoseDigestHasTheHighBitSetMatchesTheSpeakers() {
            // Seeded so that the key's first bytes are FF E6: as a signed number it would lose its first byte.
            var client = new ATVSRPClient();
            // Seed 577 is what gives K its FF first byte, which the assertion below checks.
            // Another seed or group would no longer test this case.
            client.Init(Group, new Sha1Digest(), Seeded(577));
            var A = client.GenerateClientCredentials(Salt, Encoding.UTF8.GetBytes(User), Encoding.UTF8.GetBytes(Pin)).ToByteArrayUnsigned();
            var speaker = Speaker(Seeded(1), Salt);
            var B = speaker.GenerateServerCredentials();
            var K = SessionKey(speaker, A);
            Assert.Equal(0xFF, K[0]);

            client.CalculateSecret(B);
            // Both sides are compared as unsigned bytes, so a lost leading byte would fail here.
            Assert.Equal(Proof(A, B.ToByteArrayUnsigned(), K, Salt), client.CalculateClientEvidenceMessage().ToByteArrayUnsigned());
            Assert.Equal(AesKey("Pair-Setup-AES-Key", K), client.MakeAESKey("Pair-Setup-AES-Key"));
        }

        static SecureRandom Seeded(long seed) {
            // Not self-seeded, so the output depends only on the seed set below.
            var random = SecureRandom.GetInstance("SHA1PRNG", false);
            random.SetSeed(seed);
            return random;
        }

        [Fact]
        public void TrackMetadataSerialisesAsOneListingItemOfStringBlocks() {
            // The expected bytes assume the blocks come out in this order: title, artist, album.
            var data = MetadataSerializer.DataForMetadata(new Dictionary<string, string> {
                { MetadataSerializer.TitleKey, "Café" },
                { MetadataSerializer.ArtistKey, "Band" },
                { MetadataSerializer.AlbumKey, "Record" },
            });
            var expected = new List<byte>();
            expected.AddRange(Encoding.ASCII.GetBytes("mlit"));
            // 13 = 8 + 5 ("Café", é being two bytes), 12 = 8 + 4, 14 = 8 + 6; 39 fits in the last
            // byte.
            expected.AddRange(new byte[] { 0, 0, 0, 13 + 12 + 14 });
            expected.AddRange(Encoding.ASCII.GetBytes("minm"));
            expected.AddRange(new byte[] { 0, 0, 0, 5 });
            expected.AddRange(Encoding.UTF8.GetBytes("Café"));
            expected.AddRange(Encoding.ASCII.GetBytes("asar"));
            expected.AddRange(new byte[] { 0, 0, 0, 4 });
            expected.AddRange(Encoding.ASCII.GetBytes("Band"));
            expected.AddRange(Encoding.ASCII.GetBytes("asal"));
            expected.AddRange(new byte[] { 0, 0, 0, 6 });
            expected.AddRange(Encoding.ASCII.GetBytes("Record"));
            Assert.Equal(expected.ToArray(), data);
        }
    }
}
