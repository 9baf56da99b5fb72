using System;
using System.Diagnostics;
using System.Threading;

namespace SymeZa.Tests {

    // Runs one named piece of test code in a child process, where (unlike under the test host) the
    // process has an entry assembly, as the suite's programs do.
    public static class Program {

        public static int Main(string[] args) {
            switch(args[0]) {
                case "logger":
                    return LoggerTests.WriteLines(args[1]);
                case "updates":
                    return UpdatesTests.Check(args);
                case "hijacker":
                    return HijackerTests.Run(args[1], args[2]);
                case "sender":
                    return SenderTests.Run(args[1], args[2]);
                case "installer":
                    return InstallerTests.RunAsWindows(args[1]);
                case "timing":
                    return AirTunesClientTests.Timing();
            }
            return 2;
        }

        // Starts this assembly under Mono with the given arguments and environment; returns its exit code and output.
        public static int Run(string[] args, out string output, params string[] environment) {
            // The build folder, not a shadow copy of the assembly, so that its references load beside it.
            var exe = new Uri(typeof(Program).Assembly.CodeBase).LocalPath;
            var info = new ProcessStartInfo(Type.GetType("Mono.Runtime") != null ? "mono" : exe) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var quoted = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
            info.Arguments = info.FileName == "mono" ? "\"" + exe + "\" " + quoted : quoted;
            for(int i = 0; i + 1 < environment.Length; i += 2) {
                info.EnvironmentVariables[environment[i]] = environment[i + 1];
            }
            using(var process = Process.Start(info)) {
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
