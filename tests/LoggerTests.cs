using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace SymeZa.Tests {

    public class LoggerTests {

        // In the child process: log through both call forms, with this assembly excluded first, after a line whose
        // format wants an argument more than it is given.
        internal static int WriteLines(string marker) {
            Logger.Activate();
            Logger.Exclusions = new List<string> { "SymeZa.Te" };
            Logger.Write("excluded {0}", marker);
            Thread.Sleep(600);
            Logger.Exclusions = new List<string> { "SomethingElse" };
            Logger.Write("unfilled {0} {1}", marker);
            Logger.Write("direct {0}", marker);
            Logger.SharedLogger.Write("shared {0}", marker);
            Logger.SharedLogger.Write(Logger.Level.ERROR, "level {0}", marker);
            Thread.Sleep(600);
            Console.WriteLine(Logger.LogFileName);
            return 0;
        }

        [Fact]
        public void LinesReachTheLogFileUnderTheCallersAssemblyUnlessExcluded() {
            var home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            var marker = Guid.NewGuid().ToString("N");

            var code = Program.Run(new[] { "logger", marker }, out var output, "HOME", home, "XDG_DESKTOP_DIR", Path.Combine(home, "Desktop"));
            Assert.True(code == 0, output);
            var logFile = output.Trim();
            Assert.StartsWith(home, logFile);
            var log = File.ReadAllText(logFile);

            // The logger field is the calling assembly's short name (SymeZa.Tests gives Tests).
            Assert.Contains("Tests\t", log);
            Assert.Contains("direct " + marker, log);
            Assert.Contains("shared " + marker, log);
            Assert.Contains("level " + marker, log);
            Assert.Contains("unfilled {0} {1}", log);
            Assert.DoesNotContain("excluded " + marker, log);
        }
    }
}
