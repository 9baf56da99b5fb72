using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using SymeZa.Neurotransmitter;
using UpdateServer;
using Xunit;

namespace SymeZa.Tests {

    public class UpdatesTests {

        const string Bundle = "com.symeza.AirfoilWindows";

        // In an application domain of its own (see Check): its entry assembly is this one, as the
        // programs' is theirs, and its appSettings name the site. The answer goes back as a string.
        internal static int Check(string[] args) {
            // Set by whichever callback fires; done lets this thread wait for it, because the
            // checks answer through callbacks.
            string answer = null;
            var done = new ManualResetEvent(false);
            // args[0] is the "updates" the outer Check puts first, so the mode is args[1].
            if(args[1] == "update") {
                // Usage shaped as the sender's UpdateController sends it.
                var usage = new Dictionary<string, object> {
                    { "SSAggregateStatistics", new Dictionary<string, object> { { "activeCount", UpdateSystem.StringToDictionary("Kitchen=2;Office=1") } } },
                    { "SSRecentApps", new List<string> { "player.exe" } },
                };
                new UpdateSystem(Bundle).CheckForUpdate(r => {
                    answer = string.Join("|", r.checkSucceeded, r.wasAutoCheck, r.isNewer, r.version, r.downloadURL);
                    done.Set();
                }, args[2] == "silent", usage);
            } else if(args[1] == "key") {
                // The receiver's key fetcher, as its AudioController makes it, with no key fetched yet.
                var fetcher = new AirfoilSpeakers.ATKeyFetcher(AirfoilSpeakers.Settings.LoadFromFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pref")));
                fetcher.KeyChanged += (sender, e) => {
                    answer = "key version " + e.Key.ATKeyVersion;
                    done.Set();
                };
                fetcher.UpdateKey();
            } else {
                // The last check is set args[2] hours back, against a 24-hour interval: "25" is
                // past it and fetches, "1" is not and fetches only with "force".
                new DevNews(Bundle).CheckForNews(r => {
                    answer = string.Join("|", r.checkSucceeded, r.newsUUID, r.displayNews, r.newsDisplayLimit, r.fullNewsURL,
                        r.windowSize.Width, r.windowSize.Height, r.checkInterval, r.checkForUpdate);
                    done.Set();
                }, DateTime.Now.AddHours(-int.Parse(args[2])), 24, args[3] == "force", "news-0");
            }
            // After 20 seconds with no callback it returns 1, which fails the outer
            // Assert.Equal(0, ...).
            if(!done.WaitOne(20000)) {
                return 1;
            }
            // Only the string crosses back; the outer Check reads it with GetData before unloading
            // the domain.
            AppDomain.CurrentDomain.SetData("answer", answer);
            return 0;
        }

        static string Check(string site, params string[] args) {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var config = Path.Combine(folder, "app.config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"UpdateSite\" value=\"" + site + "\"/></appSettings></configuration>");
            // CodeBase is a file URI, so it is turned into a local path for ApplicationBase and
            // ExecuteAssembly.
            var exe = new Uri(typeof(Program).Assembly.CodeBase).LocalPath;
            var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(exe), ConfigurationFile = config };
            var domain = AppDomain.CreateDomain("updates", null, setup);
            try {
                Assert.Equal(0, domain.ExecuteAssembly(exe, new[] { "updates" }.Concat(args).ToArray()));
                return (string)domain.GetData("answer");
            } finally {
                // In finally, so the domain is unloaded even when the exit-code assertion throws.
                AppDomain.Unload(domain);
            }
        }

        // A stand-in server whose folder holds the feed at path.
        static FeedServer Serve(string path, string feed) {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The path holds a subfolder ("updates/" or "news/"), which must exist before the feed
            // is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path)));
            File.WriteAllText(Path.Combine(folder, path), "<?xml version=\"1.0\"?><plist version=\"1.0\">" + feed + "</plist>");
            return new FeedServer(folder);
        }

        static FeedServer ServeUpdate(string version) {
            return Serve("updates/" + Bundle + ".plist", "<dict><key>Version</key><string>" + version + "</string><key>Notes</key><string>Fixes.</string>" +
                "<key>DownloadURL</key><string>https://downloads.example/Airfoil-" + version + ".exe</string></dict>");
        }

        [Fact]
        public void UpdateCheckOffersANewerVersionWithItsDownloadURLAndNotTheSameVersion() {
            // 99.1 is taken to be newer than the running version; the second server offers that
            // same version, so isNewer is False.
            using(var server = ServeUpdate("99.1")) {
                Assert.Equal("True|False|True|99.1|https://downloads.example/Airfoil-99.1.exe", Check(server.Site, "update", "manual"));
            }
            // The version the running program (here this assembly) reports.
            var running = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            using(var server = ServeUpdate(running)) {
                Assert.StartsWith("True|True|False|", Check(server.Site, "update", "silent"));
            }
        }

        [Fact]
        public void UpdateCheckWithNoServerFailsAndTheReceiverKeepsItsStoredKey() {
            // Port 0 lets the system pick a free port, and stopping the listener leaves nothing
            // there, so the check cannot connect: "False|True|False||" is a failed silent check
            // with no version or URL.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var site = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Equal("False|True|False||", Check(site, "update", "silent"));
            // The stored key (version 0 in new settings) still reaches the server.
            Assert.Equal("key version 0", Check(site, "key"));
        }

        [Fact]
        public void NewsIsFetchedOnceTheIntervalHasPassedOrWhenForced() {
            using(var server = Serve("news/" + Bundle + ".plist", "<dict><key>UUID</key><string>news-1</string><key>DisplayNews</key><true/>" +
                "<key>DisplayLimit</key><integer>2</integer><key>WindowTitle</key><string>News</string><key>NewsURL</key><string>https://news.example/1</string>" +
                "<key>WindowWidth</key><integer>640</integer><key>WindowHeight</key><integer>480</integer><key>CheckInterval</key><integer>48</integer>" +
                "<key>CheckForUpdate</key><true/></dict>")) {
                const string news = "True|news-1|True|2|https://news.example/1|640|480|48|True";
                // The last check 25 hours ago, with a 24-hour interval.
                Assert.Equal(news, Check(server.Site, "news", "25", "unforced"));
                // One hour after the last check, within the interval and not forced, nothing is
                // fetched and every field keeps its default.
                Assert.Equal("False||False|0||0|0|0|False", Check(server.Site, "news", "1", "unforced"));
                Assert.Equal(news, Check(server.Site, "news", "1", "force"));
            }
        }
    }
}
