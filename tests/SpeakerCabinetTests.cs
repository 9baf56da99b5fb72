using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Microsoft.Practices.Prism.PubSubEvents;
using Mono.Zeroconf;
using SymeZa.AirTunes;
using SymeZa.AirTunes.Net;
using SymeZa.AirTunes.Server;
using SymeZa.AirTunes.SSR;
using SymeZa.SlipstreamRemote;
using Xunit;
using static SymeZa.Tests.AirTunesServerTests;

namespace SymeZa.Tests {

    // The sender's speakers as 001's App makes them: its settings, metadata controller and source interface (internal
    // to 001), and the cabinet over them, started; the speakers it adds, as they come.
    internal sealed class SenderSpeakers : IDisposable {
        /// <summary>
        /// The App's types are internal to this assembly, so everything below is reached by
        /// reflection.
        /// </summary>
        static readonly Assembly Airfoil = Assembly.Load("Airfoil");
        internal readonly SpeakerCabinet Cabinet;
        internal readonly IMetadataProvider Metadata;
        internal readonly object Settings;
        internal readonly EventAggregator Events;
        readonly BlockingCollection<Speaker> _added = new BlockingCollection<Speaker>();

        public SenderSpeakers() {
            // This is static and set before the cabinet exists, so the remote-control server it
            // starts listens on loopback.
            SSRController.ListenAddress = IPAddress.Loopback;
            // A new settings file each time, so no speakers, groups or tokens carry over between
            // cases.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pref");
            // LoadFromFile is static and non-public, so it is invoked with the matching binding
            // flags.
            var settings = Settings = Airfoil.GetType("SymeZa.Airfoil.Settings").GetMethod("LoadFromFile", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { path });
            var events = Events = new EventAggregator();
            Metadata = (IMetadataProvider)New("MetadataController", events, settings);
            Cabinet = new SpeakerCabinet(160, Get<Guid>(settings, "OutputDevice"), Metadata, (ISourceInterface)New("SourceInterface", settings, events),
                Get<ObservableCollection<SpeakerGroup>>(settings, "Speaker_Groups"), Get<bool>(settings, "Enable_Bluetooth"),
                Get<Dictionary<string, Dictionary<string, object>>>(settings, "PairVerifyTokens"));
            // Hooked before Start, so no speaker added during startup is lost.
            Cabinet.DidAddSpeaker += (s, e) => _added.Add(e.Speaker);
            Cabinet.Start();
        }

        static object New(string type, params object[] args) =>
            Activator.CreateInstance(Airfoil.GetType("SymeZa.Airfoil." + type, true), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);

        static T Get<T>(object settings, string name) => (T)settings.GetType().GetProperty(name).GetValue(settings);

        // The next speaker added of that name.
        internal Speaker Found(string name) {
            while(true) {
                // Each take consumes a speaker. Speakers of other names are dropped and can't be
                // found by a later call.
                Assert.True(_added.TryTake(out var speaker, 10000), name + " was not added");
                if(speaker.Name == name) return speaker;
            }
        }

        public void Dispose() => Cabinet.Dispose();
    }

    public class SpeakerCabinetTests : IClassFixture<AirTunesServerFixture> {
        readonly AirTunesServerFixture _fixture;

        public SpeakerCabinetTests(AirTunesServerFixture fixture) {
            _fixture = fixture;
        }

        internal static short[] Tone(int blocks) {
            var packet = CodecTests.Packet(false);
            // One block is one packet's bytes, so packet.Length / 2 samples. BlockCopy offsets
            // count bytes, hence i × packet.Length.
            var tone = new short[blocks * packet.Length / 2];
            for(int i = 0; i < blocks; i++) Buffer.BlockCopy(packet, 0, tone, i * packet.Length, packet.Length);
            return tone;
        }

        [Fact]
        public void ReceiverFoundConnectsGetsToneMetadataAndVolumeAndDisconnectAllLeavesNoneActive() {
            Connection ready = null;
            int metadataCount = 0;
            // The counter is hooked when the connection becomes ready, so it counts every metadata
            // change of that connection.
            ConnectionEventHandler onReady = (s, e) => { ready = e.Connection; e.Connection.MetadataChanged += (c, m) => metadataCount++; };
            _fixture.Server.ConnectionReady += onReady;
            var active = new List<bool>();
            try {
                using(var sender = new SenderSpeakers()) {
                    var cabinet = sender.Cabinet;
                    cabinet.ActiveSpeakersChanged += (s, isActive) => { lock(active) active.Add(isActive); };
                    var speaker = sender.Found("Test Speakers");
                    Assert.Same(speaker, cabinet.SpeakerWithIdentifier(speaker.Identifier));

                    speaker.Connect(false);
                    WaitFor(() => speaker.State == ConnectionState.Connected);
                    var player = _fixture.LastPlayer;
                    // The instance ID the sender's remote-control server advertises to receivers.
                    var instance = Guid.Parse(Resolved("_slipstreamrem._tcp.").TxtRecord["instance-identifier"].ValueString);
                    WaitFor(() => ready != null && ready.DACPID == cabinet.DACPID && ready.SSRClientID == instance);

                    // The track data of the connection, then that of an update.
                    WaitFor(() => metadataCount == 1);
                    // Raised directly with a null sender, as an update from the player would.
                    sender.Metadata.GetType().GetMethod("OnMetadataDidUpdate").Invoke(sender.Metadata, new object[] { null, EventArgs.Empty });
                    WaitFor(() => metadataCount == 2);

                    // 20 packets of a tone, in two parts that don't end on a packet.
                    var tone = Tone(20);
                    cabinet.ProcessAudio(42, tone.Take(5000).ToArray());
                    cabinet.ProcessAudio(42, tone.Skip(5000).ToArray());
                    WaitFor(() => player.Played.Count >= 20);
                    var expected = new byte[tone.Length * 2];
                    Buffer.BlockCopy(tone, 0, expected, 0, expected.Length);
                    Assert.Equal(expected, player.Played.SelectMany(played => played).ToArray());

                    speaker.Volume = 0.5f;
                    // One step up from 0.5 is expected to give 0.6.
                    cabinet.RaiseVolume();
                    WaitFor(() => Math.Abs(player.Volume - 0.6f) < 0.001f);

                    cabinet.DisconnectAll();
                    WaitFor(() => speaker.State == ConnectionState.Disconnected);
                    Assert.False(cabinet.HasActiveSpeakers());
                    // Active is reported once on connect and once after DisconnectAll, with no
                    // repeats.
                    lock(active) Assert.Equal(new[] { true, false }, active);
                }
            } finally {
                _fixture.Server.ConnectionReady -= onReady;
            }
        }

        [Fact]
        public void WithdrawnRegistrationRemovesItsSpeakerAndGroupsFollowTheirMembers() {
            using(var sender = new SenderSpeakers()) {
                var removed = new BlockingCollection<Speaker>();
                sender.Cabinet.DidRemoveSpeaker += (s, e) => removed.Add(e.Speaker);
                var group = new SpeakerGroup("Upstairs");
                // The offline member's identifier equals the service name registered below. Its
                // part before "@" is the network ID looked up at 510.
                group.AddOfflineSpeaker("00:11:22:33:44:55@Gone Speaker", "Gone Speaker");
                sender.Cabinet.AddSpeakerGroup(group);
                // The group is itself reported through DidAddSpeaker.
                Assert.Same(group, sender.Found("Upstairs"));

                // Only the registration matters here. No connection is made to the port.
                var service = new RegisterService { Name = "00:11:22:33:44:55@Gone Speaker", RegType = "_raop._tcp.", ReplyDomain = "local.", Port = 1 };
                service.Register();
                var speaker = sender.Found("Gone Speaker");
                Assert.Same(speaker, sender.Cabinet.RemoteSpeakerForNetworkID("00:11:22:33:44:55"));
                // Going online counts the member while it stays in the group.
                Assert.Equal(1, group.OnlineCount);
                Assert.Contains(group, sender.Cabinet.CombinedSpeakers);

                // Disposing withdraws the registration, which must remove the speaker.
                service.Dispose();
                Assert.True(removed.TryTake(out var gone, 10000), "the speaker was not removed");
                Assert.Same(speaker, gone);
                Assert.Null(sender.Cabinet.SpeakerWithIdentifier(speaker.Identifier));
                // The removed member is counted offline again but stays in the group.
                Assert.Equal(0, group.OnlineCount);
            }
        }

        [Fact]
        public void LocalSpeakerPlaysTheToneOnTheOutputDeviceAsLateAsTheNetworkSpeakers() {
            var wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
            // The local output is written to this file instead of a device. It is cleared and the
            // file deleted in the finally.
            Environment.SetEnvironmentVariable("SYMEZA_DSOUND_WAV", wav);
            try {
                using(var sender = new SenderSpeakers()) {
                    var local = sender.Cabinet.TheLocalSpeaker;
                    Assert.Same(local, sender.Found("Computer"));
                    local.Connect(false);
                    Assert.True(sender.Cabinet.HasActiveSpeakers());

                    var sent = DateTime.UtcNow;
                    sender.Cabinet.ProcessAudio(7, Tone(100));
                    WaitFor(() => ReceiverFixture.Heard(wav, 1.0));
                    // The control connection's latency: two seconds.
                    Assert.True(DateTime.UtcNow - sent > TimeSpan.FromSeconds(1.9));
                    local.Disconnect();
                }
            } finally {
                Environment.SetEnvironmentVariable("SYMEZA_DSOUND_WAV", null);
                File.Delete(wav);
            }
        }

        [Fact]
        public void LocalSpeakerMakesUpForAMovedSyncWithoutAJump() {
            var wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
            Environment.SetEnvironmentVariable("SYMEZA_DSOUND_WAV", wav);
            try {
                var local = new LocalSpeaker(Guid.Empty, 160);
                local.Connect(false);
                // Two seconds of a 441 Hz tone, heard from 0.3 s on; then a sync moves it 10 ms later, which the drift
                // correction makes up by playing slower until it is back within 5 ms.
                double w = 2 * Math.PI * 441 / 44100;
                // Two seconds of stereo: 2 × 44100 frames × 2 channels = 176400 samples. Both
                // channels get the same value from i / 2.
                var tone = new short[2 * 44100 * 2];
                // The step w = 2π × 441 / 44100 ≈ 0.0628 rad per frame, so one cycle is 100
                // frames.
                for(int i = 0; i < tone.Length; i++) tone[i] = (short)Math.Round(10000 * Math.Sin(w * (i / 2)));
                var start = RtpTiming.Now + TimeSpan.FromSeconds(0.3);
                local.SetNowPlayingTimestamp(0, start);
                local.ProcessAudio(tone, null, 0, 0);
                // The tone is already playing by 0.6 s, so the sync moves audio that is under way.
                Thread.Sleep(600);
                local.SetNowPlayingTimestamp(0, start + TimeSpan.FromMilliseconds(10));
                // Long enough for the two seconds plus the made-up delay to be played out.
                Thread.Sleep(2100);
                local.Disconnect();

                var data = File.ReadAllBytes(wav);
                // The first 44 bytes are the WAV header; the rest is 16-bit samples.
                var heard = new short[(data.Length - 44) / 2];
                Buffer.BlockCopy(data, 44, heard, 0, heard.Length * 2);
                // Indices are divided by 2 to count frames of the interleaved data.
                int first = Array.FindIndex(heard, x => x != 0) / 2, last = Array.FindLastIndex(heard, x => x != 0) / 2;
                // 10 ms is 441 frames, and making it up to within 5 ms stretches the tone by at
                // least about 220. The threshold of 150 leaves margin.
                Assert.True(last - first > 44100 * 2 + 150, "the drift was not made up");
                // Every frame of the tone but its ends lies on the sine through its neighbours.
                for(int i = first + 10; i < last - 10; i++) {
                    // For a sine, x[n+1] − 2x[n] + x[n−1] ≈ −w²x[n], so this sum stays near
                    // rounding. A one-frame skip at amplitude 10000 gives about 628, far over 30.
                    // Only the left channel, at 2i, is checked.
                    Assert.True(Math.Abs(heard[2 * i + 2] - 2 * heard[2 * i] + heard[2 * i - 2] + w * w * heard[2 * i]) < 30, "a jump at frame " + (i - first));
                }
            } finally {
                Environment.SetEnvironmentVariable("SYMEZA_DSOUND_WAV", null);
                File.Delete(wav);
            }
        }
    }
}
