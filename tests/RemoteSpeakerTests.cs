using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using SymeZa.AirTunes;
using SymeZa.AirTunes.Net;
using SymeZa.AirTunes.Server;
using Xunit;
using static SymeZa.Tests.AirTunesServerTests;

namespace SymeZa.Tests {

    // 009's RemoteSpeaker against 008's receiver, found through the Zeroconf stand-in as the cabinet finds it.
    public class RemoteSpeakerTests : IClassFixture<AirTunesServerFixture> {
        readonly AirTunesServerFixture _fixture;

        public RemoteSpeakerTests(AirTunesServerFixture fixture) {
            _fixture = fixture;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SpeakerConnectsStreamsAToneSetsTheVolumeAndDisconnects(bool encrypted) {
            Dictionary<string, string> key = null;
            if(encrypted) {
                // The receiver takes encrypted audio with an RSA key, and then advertises itself as an AirPlay speaker.
                using(var rsa = new RSACryptoServiceProvider(1024)) {
                    // The private parameters are needed because the receiver decrypts with "d".
                    // All three go in as base64 under "d", "e" and "n".
                    var parameters = rsa.ExportParameters(true);
                    key = new Dictionary<string, string> {
                        { "d", Convert.ToBase64String(parameters.D) }, { "e", Convert.ToBase64String(parameters.Exponent) }, { "n", Convert.ToBase64String(parameters.Modulus) } };
                }
            }
            Connection ready = null;
            ConnectionEventHandler onReady = (s, e) => ready = e.Connection;
            _fixture.Server.ConnectionReady += onReady;
            // The server and the speaker share one key. The finally puts the server back to
            // unencrypted for the other cases of the shared fixture.
            _fixture.Server.RSAKey = key;
            try {
                // The encrypted case resolves the "_raop._tcp." registration, the other
                // "_airfoilspeaker._tcp.".
                var speaker = new RemoteSpeaker(Resolved(encrypted ? "_raop._tcp." : "_airfoilspeaker._tcp."));
                var client = Guid.NewGuid();
                speaker.RSAKey = key;
                speaker.DACPID = "366B4165DD64AD3A";
                speaker.ClientInstanceIdentifier = client.ToString();
                var states = new List<ConnectionState>();
                Exception error = null;
                speaker.SpeakerStateDidChange += (s, e) => { lock(states) states.Add(e.State); };
                speaker.SpeakerDidReceiveError += (s, e) => error = e.Exception;

                speaker.Connect(false);
                WaitFor(() => speaker.State == ConnectionState.Connected || error != null);
                Assert.Null(error);
                // Read right after the connect, before any later connection can replace it.
                var player = _fixture.LastPlayer;
                // The connection is matched on both the client ID and the DACPID, so a connection
                // from an earlier case can't satisfy the wait.
                WaitFor(() => ready != null && ready.SSRClientID == client && ready.DACPID == speaker.DACPID);

                Dictionary<string, string> metadata = null;
                ready.MetadataChanged += (s, e) => metadata = e.Metadata;
                speaker.SetMetadata("Title", "Artist", "Album", null);
                WaitFor(() => metadata != null);
                Assert.Equal("Title", metadata["Title"]);

                // 20 packets of a tone (440 Hz left, 660 Hz right), handed over at once.
                var tone = new short[20 * 352 * 2];
                // Samples are interleaved: even indices are left at 440 Hz, odd are right at 440 +
                // 220 = 660 Hz. The value i / 2 is the frame index. For example, 20 × 352 frames ×
                // 2 channels = 14080 samples.
                for(int i = 0; i < tone.Length; i++) tone[i] = (short)(10000 * Math.Sin(2 * Math.PI * (440 + 220 * (i % 2)) * (i / 2) / 44100.0));
                speaker.ProcessAudio(tone, new List<RtpPacket>(), 0, 0);
                WaitFor(() => player.Played.Count >= 20);
                // The played packets joined must equal the raw samples byte for byte. That is
                // 14080 × 2 = 28160 bytes, so nothing may be dropped, reordered or altered.
                var expected = new byte[tone.Length * 2];
                Buffer.BlockCopy(tone, 0, expected, 0, expected.Length);
                Assert.Equal(expected, player.Played.SelectMany(played => played).ToArray());

                // A run of changes, as the slider or the tray's volume steps send them, then a disconnect: the
                // receiver ends at the last volume, and the disconnect doesn't wait behind them.
                for(int i = 1; i <= 12; i++) speaker.Volume = 1.0f - i * 0.04f;
                for(int i = 1; i <= 12; i++) speaker.Volume = 0.52f + i * 0.04f;
                speaker.Volume = 0.5f;
                WaitFor(() => Math.Abs(player.Volume - 0.5f) < 0.001f);

                speaker.Disconnect();
                WaitFor(() => speaker.State == ConnectionState.Disconnected && player.Stopped);
                // Checked again after the disconnect, so no queued earlier volume landed after
                // 0.5.
                Assert.Equal(0.5f, player.Volume, 3);
                // The exact sequence, with no repeated or extra states.
                Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Disconnecting, ConnectionState.Disconnected }, states.ToArray());
            } finally {
                _fixture.Server.ConnectionReady -= onReady;
                _fixture.Server.RSAKey = null;
            }
        }

        [Fact]
        public void PasswordIsAskedForCancelledRefusedWhenWrongAndTakenWhenRight() {
            var speaker = new RemoteSpeaker(Resolved("_airfoilspeaker._tcp."));
            // The password stays set, but the finally switches it off for the other cases of the
            // shared fixture.
            Properties.Password = "secret";
            Properties.PasswordEnabled = true;
            try {
                var asked = new List<string>();
                string answer = null;
                Exception error = null;
                // The handler records the password it is handed and replies with the current
                // answer. A null answer cancels.
                speaker.SpeakerRequestsPassword += (s, e) => { asked.Add(e.Password); e.Password = answer; };
                speaker.SpeakerDidReceiveError += (s, e) => error = e.Exception;

                // A cancelled prompt ends disconnected with no error reported.
                speaker.Connect(false);
                WaitFor(() => speaker.State == ConnectionState.Disconnected);
                Assert.Null(error);

                answer = "wrong";
                speaker.Connect(false);
                WaitFor(() => speaker.State == ConnectionState.Disconnected);
                // A refused password surfaces as RtspAuthorizationException.
                Assert.IsType<RtspAuthorizationException>(error);

                // Told the password refused, the handler gives another.
                answer = "secret";
                speaker.Connect(false);
                WaitFor(() => speaker.State == ConnectionState.Connected);
                // There is one prompt per connect. The third prompt carries the password refused
                // before; the first two carry none.
                Assert.Equal(new[] { null, null, "wrong" }, asked);
                speaker.DisconnectNow();
                // DisconnectNow has finished by the time it returns, so no wait is needed.
                Assert.Equal(ConnectionState.Disconnected, speaker.State);
            } finally {
                Properties.PasswordEnabled = false;
            }
        }
    }
}
