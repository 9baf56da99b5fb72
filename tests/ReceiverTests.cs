using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.AirfoilSpeakers;
using SymeZa.AirTunes;
using SymeZa.AirTunes.Server;
using SymeZa.SlipstreamRemote;
using Xunit;

namespace SymeZa.Tests {

    // The sending end of the receiver tests: an RTSP session (RtspTestClient) whose audio is a tone encoded by 009's
    // ALAC encoder, with sync packets and answers to the receiver's timing requests. 009's SpeakerCabinet is to take
    // its place (Play, SetVolume and Dispose are what the tests ask of a sender).
    internal sealed class ToneSender : IDisposable {
        readonly RtspTestClient _client;
        readonly UdpClient _control = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly UdpClient _timing = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly UdpClient _audio = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly Dictionary<string, int> _ports;
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly Thread _timingThread;
        volatile bool _closed;
        uint _timestamp = 44100;
        ushort _sequence;

        public ToneSender(int port) {
            _client = new RtspTestClient(port);
            Assert.Equal(200, _client.Send("ANNOUNCE", contentType: "application/sdp", body: AirTunesServerTests.Sdp));
            _ports = AirTunesServerTests.Setup(_client, _control, _timing);
            _timingThread = new Thread(AnswerTiming) { IsBackground = true };
            _timingThread.Start();
            Assert.Equal(200, _client.Send("RECORD"));
        }

        // The sender's clock as NTP (seconds from 1900, 32.32 fixed point), big-endian.
        byte[] Now() {
            double seconds = _clock.Elapsed.TotalSeconds;
            var ntp = new byte[8];
            BigEndian((uint)(2208988800 + (long)seconds), ntp, 0);
            BigEndian((uint)((seconds - Math.Floor(seconds)) * 4294967296.0), ntp, 4);
            return ntp;
        }

        static void BigEndian(uint value, byte[] to, int at) {
            for(int i = 0; i < 4; i++) to[at + i] = (byte)(value >> (24 - 8 * i));
        }

        // A timing request (payload type 82) gets its send time back as the reference, with this clock's time.
        void AnswerTiming() {
            _timing.Client.ReceiveTimeout = 200;
            while(!_closed) {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request;
                try { request = _timing.Receive(ref from); } catch(SocketException) { continue; }
                var reply = new byte[32];
                new byte[] { 0x80, 0xD3, request[2], request[3] }.CopyTo(reply, 0);
                Array.Copy(request, 24, reply, 8, 8);
                var now = Now();
                now.CopyTo(reply, 16);
                now.CopyTo(reply, 24);
                _timing.Send(reply, reply.Length, from);
            }
        }

        // Sends this many seconds of the tone at once, said (by a sync packet) to start playing now.
        public void Play(double seconds) {
            var sync = new byte[20];
            sync[0] = 0x80; sync[1] = 0xD4; sync[3] = 7;
            BigEndian(_timestamp, sync, 4);
            Now().CopyTo(sync, 8);
            BigEndian(_timestamp + 352, sync, 16);
            _control.Send(sync, sync.Length, new IPEndPoint(IPAddress.Loopback, _ports["control_port"]));
            using(var encoder = new ALACWrapper()) {
                var payload = CodecTests.Encode(encoder, CodecTests.Packet(false));
                for(int i = 0; i < seconds * 44100 / 352; i++, _timestamp += 352) {
                    var packet = new byte[12 + payload.Length];
                    packet[0] = 0x80; packet[1] = (byte)(i == 0 ? 0xE0 : 0x60);
                    packet[2] = (byte)(++_sequence >> 8); packet[3] = (byte)_sequence;
                    BigEndian(_timestamp, packet, 4);
                    payload.CopyTo(packet, 12);
                    _audio.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, _ports["server_port"]));
                    if(i % 8 == 7) Thread.Sleep(2);
                }
            }
        }

        public void SetVolume(double decibels) =>
            Assert.Equal(200, _client.Send("SET_PARAMETER", contentType: "text/parameters", body: string.Format(CultureInfo.InvariantCulture, "volume: {0:0.000000}\r\n", decibels)));

        public void Dispose() {
            _client.Send("TEARDOWN");
            _closed = true;
            _timingThread.Join();
            _client.Dispose();
            _control.Close();
            _timing.Close();
            _audio.Close();
        }
    }

    // The receiver (002) as App joins it: an AudioProviderManager and the AudioController that runs the AirTunes
    // server, playing each connection through a LocalAudioPlayer on the DirectSound stand-in.
    public sealed class ReceiverFixture : IDisposable {
        readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string _zeroconf = Environment.GetEnvironmentVariable("SYMEZA_ZEROCONF_DIR");
        internal readonly Settings Settings;
        internal readonly AudioProviderManager Providers;
        internal readonly AudioController Controller;
        internal readonly AudioControlsViewModel Controls;
        internal readonly int Port;

        public ReceiverFixture() {
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("SYMEZA_ZEROCONF_DIR", _folder);
            Settings = Settings.LoadFromFile(Path.Combine(_folder, "AirfoilSpeakers.pref"));
            Settings.HostName = "Test Receiver";
            Settings.AirTunesKeyLastUpdate = DateTime.Now; // the stored key, no download
            var events = new EventAggregator();
            Providers = new AudioProviderManager(Settings, new SSRClient("00:00:00:00:00:00@Test Receiver"), events);
            Controller = new AudioController(events, Settings, Providers);
            Controls = new AudioControlsViewModel(Controller);
            Port = AirTunesServerFixture.FindServer();
        }

        // A new WAV file for what the output device plays from now on.
        internal string NewWav() {
            var wav = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".wav");
            Environment.SetEnvironmentVariable("SYMEZA_DSOUND_WAV", wav);
            return wav;
        }

        // Whether the output device played a packet of the tone (both channels) at this gain.
        internal static bool Heard(string wav, double gain) {
            if(!File.Exists(wav)) return false;
            byte[] data;
            using(var file = new FileStream(wav, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                data = new byte[file.Length];
                for(int read = 0; read < data.Length; ) read += file.Read(data, read, data.Length - read);
            }
            var tone = CodecTests.Packet(false);
            for(int start = 44; start + tone.Length <= data.Length; start += 4) {
                int i = 0;
                while(i < tone.Length && Math.Abs(BitConverter.ToInt16(data, start + i) - BitConverter.ToInt16(tone, i) * gain) <= 2) i += 2;
                if(i == tone.Length) return true;
            }
            return false;
        }

        public void Dispose() {
            // 002 never stops its server; this one goes, so that no other test finds it.
            ((Server)typeof(AudioController).GetField("_airtunesServer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Controller)).Stop();
            Environment.SetEnvironmentVariable("SYMEZA_DSOUND_WAV", null);
            Environment.SetEnvironmentVariable("SYMEZA_ZEROCONF_DIR", _zeroconf);
            Directory.Delete(_folder, true);
        }
    }

    public class ReceiverTests : IClassFixture<ReceiverFixture> {
        readonly ReceiverFixture _receiver;

        public ReceiverTests(ReceiverFixture receiver) {
            _receiver = receiver;
        }

        [Fact]
        public void SendersToneIsPlayedAtTheWindowsVolume() {
            _receiver.Controls.Volume = 0.25f;
            var wav = _receiver.NewWav();
            using(var sender = new ToneSender(_receiver.Port)) {
                sender.Play(1);
                AirTunesServerTests.WaitFor(() => ReceiverFixture.Heard(wav, 0.25));
            }
        }

        [Fact]
        public void VolumeTheSenderSetsReachesTheSliderAndTheSettings() {
            _receiver.Controls.Volume = 0.25f;
            using(var sender = new ToneSender(_receiver.Port)) {
                sender.SetVolume(-6);
                Assert.Equal(0.8, _receiver.Settings.LastVolume, 2);
                Assert.Equal(0.8, _receiver.Controls.Volume, 2);
            }
        }

        [Fact]
        public void SenderThatDisconnectsLeavesItsProviderNotReceiving() {
            AudioProvider provider;
            using(var sender = new ToneSender(_receiver.Port)) {
                provider = _receiver.Controller.CurrentProvider;
                Assert.True(provider.IsReceivingAudio);
                Assert.Equal("Test Sender", provider.ProviderName);
                Assert.Contains(provider, _receiver.Providers.AudioProviders);
            }
            AirTunesServerTests.WaitFor(() => !provider.IsReceivingAudio);
            Assert.DoesNotContain(provider, _receiver.Providers.AudioProviders);
        }

        [Fact]
        public void SecondSenderAndAnOutputDeviceChangeTakeThePlayerWithoutBlocking() {
            _receiver.Controls.Volume = 0.5f;
            var wav = _receiver.NewWav();
            using(var first = new ToneSender(_receiver.Port))
            using(var second = new ToneSender(_receiver.Port)) {
                // A device that isn't there: the new player falls back to the one there is.
                Assert.True(Task.Run(() => _receiver.Settings.OutputDevice = Guid.NewGuid()).Wait(5000), "the device change blocked");
                second.Play(1);
                AirTunesServerTests.WaitFor(() => ReceiverFixture.Heard(wav, 0.5));
            }
        }
    }
}
