using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using SymeZa.AirTunes;
using SymeZa.AirTunes.Server;
using Xunit;

namespace SymeZa.Tests {

    // ALAC through the codec stand-in (stubs/SymeZa.ALAC): 009's encoder, 008's decoder.
    public class CodecTests : IClassFixture<AirTunesServerFixture> {
        readonly AirTunesServerFixture _fixture;

        public CodecTests(AirTunesServerFixture fixture) {
            _fixture = fixture;
        }

        // One packet of 352 frames of 16-bit stereo: a tone (440 Hz left, 660 Hz right), or noise that ALAC can't compress.
        internal static byte[] Packet(bool noise) {
            // 4 bytes a frame: two 16-bit channels, left then right, little-endian.
            var pcm = new byte[352 * 4];
            // A fixed seed, so the noise packet is the same on every run.
            var random = new Random(1);
            for(int i = 0; i < 352; i++) {
                double t = i / 44100.0;
                for(int channel = 0; channel < 2; channel++) {
                    // An amplitude of 10000 stays inside short's range. Next excludes its upper
                    // bound, hence MaxValue + 1.
                    short sample = noise ? (short)random.Next(short.MinValue, short.MaxValue + 1) : (short)(10000 * Math.Sin(2 * Math.PI * (440 + 220 * channel) * t));
                    BitConverter.GetBytes(sample).CopyTo(pcm, i * 4 + channel * 2);
                }
            }
            return pcm;
        }

        static byte[] Encode(ALACWrapper encoder, byte[] pcm) {
            int size = 0;
            // The returned buffer may be longer than the output; size says how many bytes are
            // used.
            var output = encoder.EncodeFrame(pcm, ref size);
            Array.Resize(ref output, size);
            return output;
        }

        [Fact]
        public void EncodedPacketsDecodeToTheSameSamples() {
            // 008's decoder is internal to its assembly.
            var type = typeof(Server).Assembly.GetType("SymeZa.AirTunes.Server.Rtp.Audio.ALACWrapper");
            // A non-public instance method, found by reflection.
            var decodeFrame = type.GetMethod("DecodeFrame", BindingFlags.Instance | BindingFlags.NonPublic);
            using(var encoder = new ALACWrapper())
            using(var decoder = (IDisposable)Activator.CreateInstance(type, true)) {
                foreach(var noise in new[] { false, true }) {
                    var pcm = Packet(noise);
                    var encoded = Encode(encoder, pcm);
                    // The tone must shrink below half, 704 of 1408 bytes. Noise only has to
                    // round-trip.
                    Assert.True(noise || encoded.Length < pcm.Length / 2, "the tone is not compressed");
                    // The second parameter is written back: after the call args[1] holds the frame
                    // count.
                    var args = new object[] { encoded, 0u };
                    Assert.Equal(pcm, (byte[])decodeFrame.Invoke(decoder, args));
                    Assert.Equal(352u, (uint)args[1]);
                }
            }
        }

        [Fact]
        public void AlacPacketOnTheAudioPortReachesThePlayerAsTheTone() {
            using(var client = new RtspTestClient(_fixture.Port))
            using(var control = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using(var timing = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using(var audio = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using(var encoder = new ALACWrapper()) {
                // No RSA key, so no AES key in the SDP: the audio comes unencrypted.
                Assert.Equal(200, client.Send("ANNOUNCE", contentType: "application/sdp", body: AirTunesServerTests.Sdp));
                var player = _fixture.LastPlayer;
                var ports = AirTunesServerTests.Setup(client, control, timing);
                Assert.Equal(200, client.Send("RECORD"));

                var tone = Packet(false);
                var payload = Encode(encoder, tone);
                // RTP: version 2, marker, payload type 96, sequence number 1, timestamp 352, SSRC 0.
                var packet = new byte[12 + payload.Length];
                // Bytes 8 to 11 stay zero for the SSRC. 0x0160 is 352.
                new byte[] { 0x80, 0xE0, 0, 1, 0, 0, 0x01, 0x60 }.CopyTo(packet, 0);
                payload.CopyTo(packet, 12);
                audio.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, ports["server_port"]));

                AirTunesServerTests.WaitFor(() => player.Played.Count > 0);
                Assert.True(player.Played.TryPeek(out var played));
                // The player receives the decoded PCM byte for byte, since ALAC is lossless.
                Assert.Equal(tone, played);
                client.Send("TEARDOWN");
            }
        }
    }
}
