using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.Airfoil;
using SymeZa.AirTunes;
using SymeZa.Hijacker;
using Xunit;
using static SymeZa.Tests.AirTunesServerTests;

namespace SymeZa.Tests {

    // The sender (001): its engine classes joined as App joins them, over sources that capture a copy of sleep
    // through the hook stand-in (as in HijackerTests). The audio chain's cases run in a process of their own
    // (see Program), with the case's folder as home, hook folder and Zeroconf folder.
    public class SenderTests {
        [Fact]
        public void SourceInterfaceListsSourcesAndSelectsOneByTheIdentifierItSent() {
            var folder = HijackerTests.NewFolder();
            try {
                var settings = Settings.LoadFromFile(Path.Combine(folder, "Airfoil.pref"));
                var player = Path.Combine(folder, "player");
                settings.Recent_Sources.Add(new ApplicationAudioSource(player));
                var events = new EventAggregator();
                var sources = new SourceInterface(settings, events);
                AudioSource selected = null;
                events.GetEvent<AudioSourceChangedEvent>().Subscribe(source => selected = source);

                var available = sources.GetAvailableSources(32);
                Assert.True(sources.SetAudioSource(Assert.Single(available["recentApplications"]).Identifier, "recentApplications"));
                Assert.Equal(player, Assert.IsType<ApplicationAudioSource>(selected).FileName);
                Assert.True(sources.SetAudioSource(Assert.Single(available["systemAudio"]).Identifier, "systemAudio"));
                Assert.IsType<SystemAudioDevice>(selected);
                // Nothing by that identifier: the selection stays.
                Assert.False(sources.SetAudioSource(Path.Combine(folder, "gone"), "recentApplications"));
                Assert.IsType<SystemAudioDevice>(selected);
            } finally {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RecentSourcesKeepTheLastFiveApplicationsInOrderAcrossASaveAndLoad() {
            var folder = HijackerTests.NewFolder();
            try {
                var file = Path.Combine(folder, "Airfoil.pref");
                var recents = new RecentSourceController(Settings.LoadFromFile(file));
                foreach(var name in new[] { "a", "b", "c", "d", "e", "f", "b" })
                    recents.AddRecentAudioSource(new ApplicationAudioSource(Path.Combine(folder, name)));
                // Not an application: the last source, but not a recent one.
                recents.AddRecentAudioSource(new SystemAudioDevice(null));

                var loaded = new RecentSourceController(Settings.LoadFromFile(file));
                Assert.Equal(new[] { "c", "d", "e", "f", "b" }.Select(name => Path.Combine(folder, name)), loaded.GetRecentSources().Select(source => source.ID));
                Assert.IsType<SystemAudioDevice>(loaded.LastAudioSource());
            } finally {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MetadataControllerFollowsTheSelectedSourcesTrackData() {
            HijackerTests.WithPlayer((path, folder, requests) => {
                var settings = Settings.LoadFromFile(Path.Combine(folder, "Airfoil.pref"));
                var events = new EventAggregator();
                var metadata = new MetadataController(events, settings);
                var updated = new ManualResetEventSlim();
                metadata.MetadataDidUpdate += (sender, e) => updated.Set();
                var source = new ApplicationAudioSource(path);

                events.GetEvent<AudioSourceChangedEvent>().Publish(source);
                Assert.True(updated.IsSet);
                Assert.Equal(source.FriendlyName, metadata.SourceName);
                Assert.False(metadata.ProvidesTrackMetadata);

                // The source selector starts the player's scripting with the selection.
                updated.Reset();
                source.ActivateScripting();
                Assert.True(updated.Wait(10000), "no update from the source");
                Assert.True(metadata.ProvidesTrackMetadata);
                Assert.Equal("Song", metadata.Title);
                Assert.Equal("Singer", metadata.Artist);
                Assert.True(metadata.SupportsRemoteControl);
                settings.Allow_Remote_Control = false;
                Assert.False(metadata.SupportsRemoteControl);

                events.GetEvent<AudioSourceChangedEvent>().Publish(null);
                Assert.Equal("", metadata.Title);
                Assert.Equal("No Source Selected", metadata.SourceName);
                source.DeactivateScripting();
            });
        }

        [Fact]
        public void TrialFixerChangesTheAudioAfterItsTimeLimitAndNotBefore() {
            HijackerTests.RunCase("fixer", "sender");
        }

        [Fact]
        public void ChainDeliversTheSourceToAConnectedSpeakerAndStopsInterceptionWhenItDisconnects() {
            HijackerTests.RunCase("deliver", "sender");
        }

        [Fact]
        public void SilenceMonitorDisconnectsAllAfterSilencePastItsLimitButNotAfterSound() {
            HijackerTests.RunCase("silence", "sender");
        }

        // In the child process: the audio core as App.ConfigureAudio builds and starts it, the selected source an
        // application whose hook plays silence ("fixer"), sound ("deliver") or sound then silence ("silence"), and for
        // the cases with a speaker a receiver (008) registered in the case's Zeroconf folder.
        internal static int Run(string name, string folder) {
            HijackerTests.WriteWav(Path.Combine(folder, "played.wav"), name == "fixer" ? 0 : 1.5, name == "deliver" ? 0 : 1.5);
            var target = HijackerTests.StartTarget(folder, out var path);
            var receiver = name == "fixer" ? null : new AirTunesServerFixture();
            try {
                using var speakers = new SenderSpeakers();
                var settings = (Settings)speakers.Settings;
                var chain = new AudioChain(settings, speakers.Cabinet, speakers.Events);
                var source = new ApplicationAudioSource(path);
                speakers.Events.GetEvent<AudioSourceChangedEvent>().Publish(source);

                if(name == "fixer") {
                    // Unregistered, so in trial mode; the limit shortened to two seconds.
                    Assert.False(chain.Fixer.Bypass);
                    chain.Fixer.TimeLimit = 2 / 60f;
                    int blocks = 0;
                    source.AudioReceived += (sender, e) => Interlocked.Increment(ref blocks);
                    Assert.Equal(InterceptSourceResult.Success, source.StartInterceptingAudio());
                    // The chain has had these blocks before the handler above: silence, as they came.
                    WaitFor(() => blocks >= 5);
                    Assert.False(chain.Fixer.Triggered);
                    Assert.Equal(0f, chain.Meters.GetStereoLevel());
                    WaitFor(() => chain.Meters.GetStereoLevel() > 0);
                    Assert.True(chain.Fixer.Triggered);
                    source.StopInterceptingAudio();
                    return 0;
                }

                // Connecting the speaker starts the interception.
                var speaker = speakers.Found("Test Speakers");
                speaker.Connect(false);
                WaitFor(() => speaker.State == ConnectionState.Connected && source.IsActive);
                if(name == "deliver") {
                    var played = receiver.LastPlayer.Played;
                    WaitFor(() => played.Any(block => block.Any(b => b != 0)));
                    speaker.Disconnect();
                } else {
                    // The monitor on, its limit shortened to a second: the speaker stays through the sound and is
                    // disconnected when the silence after it has lasted the limit.
                    var lastSound = DateTime.Now;
                    TimeSpan? silence = null;
                    source.AudioReceived += (sender, e) => { if(e.AudioData.Any(b => b != 0)) lastSound = DateTime.Now; };
                    chain.SilenceMonitor.PropertyChanged += (sender, e) => {
                        if(e.PropertyName == "LimitElapsed") silence ??= DateTime.Now - lastSound;
                    };
                    settings.Silence_Monitor_Enabled = true;
                    chain.SilenceMonitor.TimeLimit = 1;
                    WaitFor(() => silence != null);
                    Assert.True(silence >= TimeSpan.FromSeconds(0.9), "disconnected after " + silence + " of silence");
                }
                WaitFor(() => speaker.State == ConnectionState.Disconnected && !source.IsActive);
                return 0;
            } finally {
                receiver?.Dispose();
                target.Kill();
                target.WaitForExit();
            }
        }
    }
}
