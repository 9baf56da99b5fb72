using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using SymeZa.Hijacker;
using Xunit;

namespace SymeZa.Tests {

    // The System Audio installer (006) over the stand-ins for SetupAPI and devcon (stubs/setupapi, stubs/devcon), which
    // keep their devices and staged INFs in the case's own folder (SYMEZA_DEVICES_DIR). Off Windows the installer picks
    // no INF (LocalSystem answers OSVersionUnknown), so an install that is to get past that runs in a process of its own
    // where the runtime answers 64-bit Windows 8 (RunAsWindows).
    public class InstallerTests {

        const string HardwareID = "VBAudioVACWDM";
        static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(InstallerTests).Assembly.CodeBase).LocalPath);

        [Fact]
        public void InstallStagesTheInfAndDevconCreatesTheDevice() {
            WithDevices(devices => {
                var inf = Environment.Is64BitOperatingSystem ? "vbMmeCable64_win7.inf" : "vbMmeCable_win7.inf";
                var code = Program.Run(new[] { "installer", Path.Combine(Folder, "SystemAudioInstaller.exe") }, out var output, "SYMEZA_DEVICES_DIR", devices);
                Assert.True(code == 0, output);
                Assert.Contains(Path.Combine(Folder, "driver", inf) + " with", output);
                Assert.Contains("Registration succeeded", output);
                Assert.Equal(File.ReadAllText(Path.Combine(Folder, "driver", inf)), File.ReadAllText(Path.Combine(devices, "oem0.inf")));
                Assert.Contains(HardwareID + " (" + Path.Combine(Folder, "driver", inf) + ")", Devcon("find " + HardwareID));
            });
        }

        [Fact]
        public void HandleInstallRemovesTheDriver() {
            WithDevices(devices => {
                Devcon("install \"" + Path.Combine(Folder, "driver", "vbMmeCable64_win7.inf") + "\" " + HardwareID);
                Assert.True(SystemAudioDevice.HandleInstall(false));
                Assert.Contains("0 matching device(s) found.", Devcon("find " + HardwareID));
            });
        }

        [Fact]
        public void HandleInstallFailsOffWindowsWhereNoInfIsPicked() {
            WithDevices(devices => {
                Assert.False(SystemAudioDevice.HandleInstall(true));
                Assert.Contains("0 matching device(s) found.", Devcon("find " + HardwareID));
            });
        }

        [Fact]
        public void MissingInfFailsTheSetupWithMinusOne() {
            WithDevices(devices => {
                var copy = Path.Combine(devices, "installer");
                Directory.CreateDirectory(Path.Combine(copy, "driver"));
                foreach(var file in new[] { "SystemAudioInstaller.exe", "libsetupapi.so" }) {
                    File.Copy(Path.Combine(Folder, file), Path.Combine(copy, file));
                }
                var code = Program.Run(new[] { "installer", Path.Combine(copy, "SystemAudioInstaller.exe") }, out var output, "SYMEZA_DEVICES_DIR", devices);
                Assert.True(code == (-1 & 0xFF), output);
                Assert.Contains("INF setup failed", output);
                Assert.DoesNotContain("Registering driver", output);
            });
        }

        [Fact]
        public void FailedDevconInstallFailsTheRegistrationWithMinusOne() {
            WithDevices(devices => {
                var copy = Path.Combine(devices, "installer");
                Directory.CreateDirectory(Path.Combine(copy, "driver"));
                foreach(var file in new[] { "SystemAudioInstaller.exe", "libsetupapi.so", "driver/devcon32.exe", "driver/devcon64.exe" }) {
                    File.Copy(Path.Combine(Folder, file), Path.Combine(copy, file));
                }
                // INFs that stage, but declare no driver for the hardware ID, so devcon fails.
                foreach(var inf in new[] { "vbMmeCable64_win7.inf", "vbMmeCable_win7.inf" }) {
                    File.WriteAllText(Path.Combine(copy, "driver", inf), "[Version]\n");
                }
                var code = Program.Run(new[] { "installer", Path.Combine(copy, "SystemAudioInstaller.exe") }, out var output, "SYMEZA_DEVICES_DIR", devices);
                Assert.True(code == (-1 & 0xFF), output);
                Assert.Contains("INF setup succeeded", output);
                Assert.Contains("Registration failed", output);
                Assert.Contains("0 matching device(s) found.", Devcon("find " + HardwareID));
            });
        }

        // Runs the installer in this process as on 64-bit Windows 8: the runtime's Environment.OSVersion, which
        // LocalSystem reads, answers Windows until the installer names the INF it picked, then this system again (Mono's
        // Process reads it to start devcon). An Environment.Exit in the installer ends the process with its code.
        public static int RunAsWindows(string installer) {
            var os = typeof(Environment).GetField("os", BindingFlags.Static | BindingFlags.NonPublic);
            var system = Environment.OSVersion;
            os.SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(6, 2)));
            Console.SetOut(new PickWatcher(Console.Out, () => os.SetValue(null, system)));
            return AppDomain.CurrentDomain.ExecuteAssembly(installer);
        }

        class PickWatcher : TextWriter {
            readonly TextWriter output;
            readonly Action picked;

            public PickWatcher(TextWriter output, Action picked) {
                this.output = output;
                this.picked = picked;
            }

            public override Encoding Encoding => output.Encoding;

            public override void Write(char value) => output.Write(value);

            public override void WriteLine(string line) {
                if(line.StartsWith("Will install ")) {
                    picked();
                }
                output.WriteLine(line);
            }
        }

        static void WithDevices(Action<string> test) {
            var devices = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var saved = Environment.GetEnvironmentVariable("SYMEZA_DEVICES_DIR");
            Environment.SetEnvironmentVariable("SYMEZA_DEVICES_DIR", devices);
            try {
                test(devices);
            } finally {
                Environment.SetEnvironmentVariable("SYMEZA_DEVICES_DIR", saved);
                if(Directory.Exists(devices)) {
                    Directory.Delete(devices, true);
                }
            }
        }

        // Runs the devcon stand-in from the driver folder (Mono starts it through itself).
        static string Devcon(string arguments) {
            var start = new ProcessStartInfo(Path.Combine(Folder, "driver", "devcon64.exe"), arguments) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using(var devcon = Process.Start(start)) {
                var output = devcon.StandardOutput.ReadToEnd();
                devcon.WaitForExit();
                return output;
            }
        }
    }
}
