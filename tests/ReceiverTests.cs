using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.AirfoilSpeakers;
using SymeZa.AirTunes;
using SymeZa.AirTunes.Net;
using SymeZa.AirTunes.Server;
using SymeZa.Hijacker;
using SymeZa.SlipstreamRemote;
using Xunit;
using static SymeZa.Tests.AirTunesServerTests;

namespace SymeZa.Tests {

    // The receiver (002) as App joins it: an AudioProviderManager browsing for the senders' remote controls, and the
    // AudioController that runs the AirTunes server, playing each connection through a LocalAudioPlayer on the
    // DirectSound stand-in. Its sender: a 009 speaker cabinet as 001 makes it (SenderSpeakers), which has found the
    // receiver as a speaker, and whose remote control the receiver has found.
    public sealed class ReceiverFixture : IDisposable {
        readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string _zeroconf = Environment.GetEnvironmentVariable("SYMEZA_ZEROCONF_DIR");
        readonly EventAggregator _events = new EventAggregator();
        readonly SSRClient _client = new SSRClient("00:00:00:00:00:00@Test Receiver");
        internal readonly Settings Settings;
        internal readonly AudioProviderManager Providers;
        internal readonly AudioController Controller;
        internal readonly AudioControlsViewModel Controls;
        internal readonly SenderSpeakers Sender;
        internal readonly Speaker Speaker;
        internal readonly AudioProvider Provider;

        public ReceiverFixture() {
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("SYMEZA_ZEROCONF_DIR", _folder);
            Settings = Settings.LoadFromFile(Path.Combine(_folder, "AirfoilSpeakers.pref"));
            Settings.HostName = "Test Receiver";
            Settings.AirTunesKeyLastUpdate = DateTime.Now; // the stored key, no download
            Providers = new AudioProviderManager(Settings, _client, _events);
            Controller = new AudioController(_events, Settings, Providers);
            Controls = new AudioControlsViewModel(Controller);
            _client.BrowseForServices();
            Sender = new SenderSpeakers();
            Speaker = Sender.Found("Test Receiver");
            // Under Mono the sender's metadata reply fails (it makes a WPF image): the manager adds the provider
            // after its five seconds' wait for metadata, and takes it half a second later.
            WaitFor(() => Providers.CurrentProvider != null);
            Provider = Providers.CurrentProvider;
        }

        // Runs the test while the sender's speaker for this receiver is connected, once the connection is matched
        // to the sender's provider (which then has the sender's DACP ID).
        internal void WhileConnected(Action test) {
            // No sync of another cabinet's timeline: the app has one cabinet, this process one per test, and they share
            // the control connection.
            ControlConnection.SharedListener().Reset();
            Speaker.Connect(false);
            try {
                WaitFor(() => Speaker.State == ConnectionState.Connected && Controller.CurrentProvider == Provider && Provider.IsReceivingAudio && Provider.TheSSRSource.DACPID == Sender.Cabinet.DACPID);
                test();
            } finally {
                Speaker.Disconnect();
                WaitFor(() => !Provider.IsReceivingAudio);
            }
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
            // Quit, as the app's menu sends it: the manager disconnects from the senders' remote controls.
            _events.GetEvent<QuitApplicationEvent>().Publish(null);
            _client.Dispose();
            Sender.Dispose();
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
        public void SendersVolumeReachesTheSettingsAndItsToneIsPlayedAtTheWindowsVolume() {
            _receiver.Controls.Volume = 1;
            _receiver.Speaker.Volume = 0.5f; // sent when connected
            var wav = _receiver.NewWav();
            _receiver.WhileConnected(() => {
                WaitFor(() => Math.Abs(_receiver.Settings.LastVolume - 0.5) < 0.01 && Math.Abs(_receiver.Controls.Volume - 0.5) < 0.01);
                _receiver.Controls.Volume = 0.25f;
                _receiver.Sender.Cabinet.ProcessAudio(1, SpeakerCabinetTests.Tone(100));
                WaitFor(() => ReceiverFixture.Heard(wav, 0.25));
            });
        }

        [Fact]
        public void SecondSenderAndAnOutputDeviceChangeTakeThePlayerWithoutBlocking() {
            var wav = _receiver.NewWav();
            using(var second = new SenderSpeakers()) {
                // A sender whose remote control the receiver doesn't follow (one per machine name): its provider is the
                // connection's. It sends no track data, from which that provider makes WPF images, which Mono hasn't.
                var speaker = (RemoteSpeaker)second.Found("Test Receiver");
                speaker.SetMetadata(null, null, null, null);
                speaker.Volume = _receiver.Speaker.Volume = 0.5f;
                _receiver.WhileConnected(() => {
                    speaker.Connect(false);
                    WaitFor(() => speaker.State == ConnectionState.Connected && _receiver.Controller.CurrentProvider != _receiver.Provider && _receiver.Controller.CurrentProvider.IsReceivingAudio);
                    // A device that isn't there: the new player falls back to the one there is.
                    Assert.True(Task.Run(() => _receiver.Settings.OutputDevice = Guid.NewGuid()).Wait(5000), "the device change blocked");
                    second.Cabinet.ProcessAudio(1, SpeakerCabinetTests.Tone(100));
                    WaitFor(() => ReceiverFixture.Heard(wav, 0.5));
                });
                // The first sender's leaving leaves the second's provider receiving; the second's leaving removes it.
                var current = _receiver.Controller.CurrentProvider;
                Assert.True(current.IsReceivingAudio && current.IsAirPlaySender);
                Assert.Contains(current, _receiver.Providers.AudioProviders);
                speaker.Disconnect();
                WaitFor(() => !current.IsReceivingAudio && !_receiver.Providers.AudioProviders.Contains(current));
            }
        }

        // The sender's speakers as the receiver's window shows them (RemoteSpeakerControlViewModel): the one for this
        // receiver connected, its volume set and disconnected from here, through the sender's remote control.
        [Fact]
        public void SendersSpeakerIsConnectedTurnedDownAndDisconnectedFromTheReceiver() {
            var source = _receiver.Provider.TheSSRSource;
            SSRSpeakerDictionary entry = null;
            WaitFor(() => (entry = source.RemoteSpeakers.FirstOrDefault(s => s.Name == "Test Receiver")) != null);
            var control = new RemoteSpeakerControlViewModel(entry, source);
            control.TransmitCommand.Execute(null);
            WaitFor(() => control.IsConnected && _receiver.Provider.IsReceivingAudio && _receiver.Providers.AudioProviders.All(provider => !provider.IsAirPlaySender));
            Assert.Same(_receiver.Provider, _receiver.Controller.CurrentProvider);

            control.Volume = 0.8f;
            WaitFor(() => Math.Abs(_receiver.Settings.LastVolume - 0.8) < 0.01);
            Assert.Equal(0.8f, _receiver.Speaker.Volume);

            // Disconnecting asks for authentication: the sender's DACP ID, which its connection brought.
            control.TransmitCommand.Execute(null);
            WaitFor(() => !control.IsConnected && !_receiver.Provider.IsReceivingAudio);
            Assert.Contains(_receiver.Provider, _receiver.Providers.AudioProviders);
            control.Dispose();
        }

        // The sender's sources listed and one selected from the receiver; play/pause reaches the player of the
        // selected application (a copy of sleep whose metadata pipe the test answers), from the receiver's source
        // controls, and from a capture of the receiver through the receiver's metadata pipe (012's piped scripting).
        [Fact]
        public void ReceiverSelectsTheSendersSourceAndPlayPausesItFromItsControlsAndItsMetadataPipe() {
            HijackerTests.WithPlayer((path, folder, requests) => {
                ((Airfoil.Settings)_receiver.Sender.Settings).Recent_Sources.Add(new ApplicationAudioSource(path));
                AudioSource selected = null;
                _receiver.Sender.Events.GetEvent<Airfoil.AudioSourceChangedEvent>().Subscribe(source => selected = source);

                // The list again: the provider had it when the sender had no recent source.
                var provider = _receiver.Provider;
                provider.TheSSRSource.GetSourceList();
                WaitFor(() => provider.GetRemoteSources(RemoteSourceType.RecentApplication)?.Length == 1);
                Assert.Single(provider.GetRemoteSources(RemoteSourceType.SystemAudio));
                provider.SetRemoteSource(provider.GetRemoteSources(RemoteSourceType.RecentApplication)[0]);
                WaitFor(() => selected != null);
                Assert.Equal(path, ((ApplicationAudioSource)selected).FileName);
                // The sender's source controller starts the player's scripting with the selection.
                selected.ActivateScripting();
                WaitFor(() => selected.SupportsRemoteControl);

                // Remote commands want the sender's DACP ID, which its connection brings.
                _receiver.WhileConnected(() => {
                    bool? done = null;
                    provider.ExecuteRemoteCommand(SSRRemoteCommand.PlayPause, result => done = result);
                    WaitFor(() => done == true);
                    var scripting = typeof(AudioSource).Assembly.GetType("SymeZa.Hijacker.Source.Scripting.PipedScriptInterface");
                    using(var capture = (IDisposable)Activator.CreateInstance(scripting, Process.GetCurrentProcess().Id)) {
                        Assert.True((bool)scripting.GetMethod("TogglePlay").Invoke(capture, null));
                    }
                    WaitFor(() => { lock(requests) return requests.Count(request => request == "remotePlayPause") == 2; });
                });
                selected.DeactivateScripting();
            });
        }
    }
}
