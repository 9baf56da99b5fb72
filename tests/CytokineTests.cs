using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Extensions.Api.CastChannel;
using Newtonsoft.Json.Linq;
using SymeZa.AirTunes;
using SymeZa.Cytokine;
using Xunit;
using static SymeZa.Tests.AirTunesServerTests;

namespace SymeZa.Tests {

    // 003: cast devices, against the cast device stand-in found through the Zeroconf stand-in by 009's cabinet.
    public class CytokineTests {

        [Fact]
        public void CastMessageFramedBy003ParsesBack() {
            byte[] frame = new CCCastPlayConnectMessage("sender-0", "web-1", "Model", 250, "127.0.0.1", 5000).GetData();
            // A frame starts with its length as 4 big-endian bytes, not counting those 4.
            Assert.Equal(frame.Length - 4, frame[0] << 24 | frame[1] << 16 | frame[2] << 8 | frame[3]);
            // The rest is the protobuf message.
            var parsed = CastMessage.Parser.ParseFrom(frame.Skip(4).ToArray());
            Assert.Equal(CastMessage.Types.ProtocolVersion.Castv210, parsed.ProtocolVersion);
            Assert.Equal("sender-0", parsed.SourceId);
            Assert.Equal("web-1", parsed.DestinationId);
            Assert.Equal(CCMessage.NAMESPACE_RACASTPLAY, parsed.Namespace);
            var payload = JObject.Parse(parsed.PayloadUtf8);
            Assert.Equal("ws://127.0.0.1:5000/", (string)payload["url"]);
            Assert.Equal(48000, (int)payload["format"]["rate"]);
            Assert.Equal("CONNECT", new CCMessage(frame.Skip(4).ToArray()).MessageType);
        }

        // The cabinet, as 001's App makes it, offers the device as a speaker and streams its audio to it.
        [Fact]
        public void CabinetFindsTheDeviceConnectsAndItReceivesTheToneResampledTo48kHz() {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Kept to restore in finally, because the variable is process-wide and the server
            // fixture sets it too.
            string before = Environment.GetEnvironmentVariable("SYMEZA_ZEROCONF_DIR");
            Environment.SetEnvironmentVariable("SYMEZA_ZEROCONF_DIR", folder);
            try {
                using(var device = new CastDevice.Device("Kitchen"))
                using(var sender = new SenderSpeakers()) {
                    var removed = new BlockingCollection<Speaker>();
                    sender.Cabinet.DidRemoveSpeaker += (s, e) => removed.Add(e.Speaker);
                    device.Start();
                    var speaker = sender.Found("Kitchen");
                    Assert.Equal(AudioDestinationType.Chromecast, speaker.SpeakerType);

                    speaker.Connect(false);
                    WaitFor(() => speaker.State == ConnectionState.Connected);
                    // 50 blocks of 352 frames of a 1 kHz tone, 44.1 kHz: 39 whole 10 ms blocks reach the device.
                    var tone = new short[50 * 352 * 2];
                    // i / 2 is integer division, so both channels of a frame get the same sample.
                    for(int i = 0; i < tone.Length; i++) tone[i] = (short)(10000 * Math.Sin(2 * Math.PI * 1000 * (i / 2) / 44100.0));
                    sender.Cabinet.ProcessAudio(7, tone);
                    // 480 frames is 10 ms at 48 kHz. Two channels each gives 39 * 480 * 2 = 37440
                    // shorts.
                    WaitFor(() => { lock(device.Audio) return device.Audio.Count >= 39 * 480 * 2; });
                    speaker.Disconnect();
                    // Disconnect sets the state at once, before the device has seen STOP.
                    Assert.Equal(ConnectionState.Disconnected, speaker.State);
                    WaitFor(() => { lock(device.Messages) return device.Messages.Any(m => m.PayloadUtf8.Contains("\"STOP\"")); });

                    short[] left;
                    // Even indexes hold the left channel.
                    lock(device.Audio) left = device.Audio.Where((s, i) => i % 2 == 0).ToArray();
                    Assert.Equal(39 * 480, left.Length);
                    // Past the resampler's delay, upward zero crossings every 48 frames: 1 kHz at 48 kHz.
                    int rises = Enumerable.Range(4801, 9600).Count(i => left[i - 1] < 0 && left[i] >= 0);
                    Assert.InRange(rises, 199, 201);
                    lock(device.SocketMessages) {
                        Assert.Contains(device.SocketMessages, m => (string)m["type"] == "SET_BADGE" && (string)m["label"] == "Airfoil");
                        // Every audio message carries 480 frames.
                        Assert.All(device.SocketMessages.Where(m => (string)m["type"] == "AUDIO_LPCM"), m => Assert.Equal(480, (int)m["frames"]));
                    }

                    // The device withdrawn, its speaker goes.
                    device.Dispose();
                    // Waits up to 10 s for the removal.
                    Assert.True(removed.TryTake(out var gone, 10000), "the speaker was not removed");
                    Assert.Same(speaker, gone);
                }
            } finally {
                Environment.SetEnvironmentVariable("SYMEZA_ZEROCONF_DIR", before);
            }
        }
    }
}
