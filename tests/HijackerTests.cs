using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SymeZa.Hijacker;
using SymeZa.SlipstreamRemote;
using Xunit;

namespace SymeZa.Tests {

    // Audio sources (012). The target application is a copy of sleep under a name of its own; the
    // capture hook in it is the stand-in (stubs/SymeZa.Injector), playing a WAV file the test writes.
    // Capture cases run in a process of their own, whose home (the user's white and black lists)
    // and hook folder are the case's.
    public class HijackerTests {

        const int Timeout = 10000;

        // Also for the sender's cases (program "sender"), whose speakers register and play in the folder too.
        internal static void RunCase(string name, string program = "hijacker") {
            var folder = NewFolder();
            var code = Program.Run(new[] { program, name, folder }, out var output,
                "HOME", folder, "XDG_DATA_HOME", folder, "SYMEZA_HOOK_DIR", folder, "SYMEZA_HOOK_WAV", Path.Combine(folder, "played.wav"),
                "SYMEZA_ZEROCONF_DIR", folder, "SYMEZA_DSOUND_WAV", Path.Combine(folder, "local.wav"));
            Assert.True(code == 0, output);
            Directory.Delete(folder, true);
        }

        internal static string NewFolder() {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static Process StartTarget(string folder, out string path) {
            path = Path.Combine(folder, "hook" + Guid.NewGuid().ToString("N").Substring(0, 8));
            File.Copy("/bin/sleep", path);
            return Process.Start(new ProcessStartInfo(path, "60") { UseShellExecute = false });
        }

        [Fact]
        public void ApplicationSourceReceivesWhatTheHookWritesWithItsProcessAndStopsWhenItEnds() {
            RunCase("capture");
        }

        [Fact]
        public void BlacklistedApplicationIsRefused() {
            RunCase("blacklisted");
        }

        [Fact]
        public void PipedScriptingAnswersTitleArtistAndPlayPauseFromThePlayersPipe() {
            WithPlayer((path, folder, requests) => {
                var source = new ApplicationAudioSource(path);
                var updated = new ManualResetEventSlim();
                source.MetadataUpdated += (sender, e) => updated.Set();
                source.ActivateScripting();
                Assert.True(updated.Wait(Timeout), "scripting didn't start");
                Assert.True(source.ProvidesTrackMetadata);
                // An empty reply (a track without an album) is read as such, and the replies after it keep in step.
                var album = Task.Run(() => source.AlbumName);
                Assert.True(album.Wait(Timeout), "the empty reply was not read");
                Assert.Equal("", album.Result);
                Assert.Equal("Song", source.TrackTitle);
                Assert.Equal("Singer", source.ArtistName);
                Assert.True(source.ExecuteRemoteCommand(SSRRemoteCommand.PlayPause));
                lock(requests)
                    Assert.Contains("remotePlayPause", requests);
                source.DeactivateScripting();
            });
        }

        // Runs the body with a running application (a copy of sleep, in a folder of its own) whose metadata pipe the
        // test answers as its player: the body gets its path, the folder and the requests, and has deactivated the
        // scripting by its end, which ends the player.
        internal static void WithPlayer(Action<string, string, List<string>> body) {
            var folder = NewFolder();
            var target = StartTarget(folder, out var path);
            try {
                var requests = new List<string>();
                using(var pipe = new NamedPipeServerStream(target.Id + "_airfoil_metadata", PipeDirection.InOut)) {
                    var player = new Thread(() => AnswerAsPlayer(pipe, requests));
                    player.Start();
                    body(path, folder, requests);
                    Assert.True(player.Join(Timeout));
                }
            } finally {
                target.Kill();
                target.WaitForExit();
                Directory.Delete(folder, true);
            }
        }

        // A player's side of the metadata pipe: "<byte count>;<text>" each way.
        internal static void AnswerAsPlayer(NamedPipeServerStream pipe, List<string> requests) {
            var answers = new Dictionary<string, string> {
                { "supportsRemoteControl", "true" }, { "providesTrackData", "true" },
                { "requestTrackTitle", "Song" }, { "requestTrackArtist", "Singer" }, { "requestTrackAlbum", "" }, { "remotePlayPause", "OK" },
            };
            pipe.WaitForConnection();
            while(true) {
                var length = new StringBuilder();
                int read;
                while((read = pipe.ReadByte()) != ';') {
                    if(read < 0)
                        return;
                    length.Append((char)read);
                }
                var request = new byte[int.Parse(length.ToString())];
                for(int offset = 0; offset < request.Length; offset += pipe.Read(request, offset, request.Length - offset)) { }
                var text = Encoding.UTF8.GetString(request);
                lock(requests)
                    requests.Add(text);
                var answer = answers.ContainsKey(text) ? answers[text] : "false";
                var reply = Encoding.UTF8.GetBytes(Encoding.UTF8.GetByteCount(answer) + ";" + answer);
                pipe.Write(reply, 0, reply.Length);
                pipe.Flush();
            }
        }

        // In the child process (see Program).
        internal static int Run(string name, string folder) {
            var target = StartTarget(folder, out var path);
            try {
                var source = new ApplicationAudioSource(path);
                if(name == "blacklisted") {
                    Directory.CreateDirectory(Path.Combine(folder, "SymeZa"));
                    File.WriteAllText(Path.Combine(folder, "SymeZa", "userBlack.dat"), Path.GetFileName(path) + "||\n");
                    Assert.Equal(InterceptSourceResult.FatalError, source.StartInterceptingAudio());
                    Assert.False(source.IsActive);
                    Assert.Empty(Directory.GetFiles(folder, "*.block"));
                    return 0;
                }
                var played = WriteWav(Path.Combine(folder, "played.wav"));
                var received = new MemoryStream();
                var processIDs = new HashSet<int>();
                var enough = new ManualResetEventSlim();
                var stopped = new ManualResetEventSlim();
                source.AudioReceived += (sender, e) => {
                    lock(received) {
                        received.Write(e.AudioData, 0, e.AudioData.Length);
                        processIDs.Add(e.ProcessID);
                        if(received.Length >= played.Length)
                            enough.Set();
                    }
                };
                source.SourceStopped += (sender, e) => stopped.Set();
                Assert.Equal(InterceptSourceResult.Success, source.StartInterceptingAudio());
                Assert.True(enough.Wait(Timeout), "too little audio arrived");
                lock(received) {
                    Assert.Equal(played, received.ToArray().Take(played.Length));
                    Assert.Equal(new[] { target.Id }, processIDs);
                }
                target.Kill();
                Assert.True(stopped.Wait(Timeout), "the source didn't stop");
                Assert.False(source.IsActive);
                Assert.Empty(Directory.GetFiles(folder, "*.block"));
                return 0;
            } finally {
                if(!target.HasExited)
                    target.Kill();
                target.WaitForExit();
            }
        }

        // 16-bit stereo at 44.1 kHz: sound, each sample different from its neighbours, then silence.
        internal static byte[] WriteWav(string path, double soundSeconds = 0.25, double silentSeconds = 0) {
            var pcm = new byte[(int)((soundSeconds + silentSeconds) * 44100) * 4];
            for(int i = 0; i < soundSeconds * 44100 * 4; i++)
                pcm[i] = (byte)(i * 7 + i / 256);
            using(var writer = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(44100, 16, 2)))
                writer.Write(pcm, 0, pcm.Length);
            return pcm;
        }
    }
}
