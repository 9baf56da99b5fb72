using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using SymeZa.Neurotransmitter;
using SymeZa.Neurotransmitter.PList;
using Xunit;

namespace SymeZa.Tests {

    public class NeurotransmitterTests {

        // A settings class as the programs write theirs: fields with defaults behind SetProperty.
        internal sealed class TestSettings : UserSettings {
            /// <summary>
            /// This initializer is the default. Reset is expected to bring back exactly
            /// ["default"], and a fresh load should too.
            /// </summary>
            List<string> _Recent = new List<string> { "default" };
            public List<string> Recent { get => _Recent; set => SetProperty(ref _Recent, value); }
        }

        static string TempFolder() {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void SettingsSaveLoadBackAndResetToDefaults() {
            // The SymeZa subfolder doesn't exist under the new temp folder, so the first load has
            // to fall back to defaults and Save has to create the folder.
            var path = Path.Combine(TempFolder(), "SymeZa", "Test.pref");

            var settings = UserSettings.LoadFromFile<TestSettings>(path);
            Assert.Equal("", settings.Registration_Name);
            Assert.Empty(settings.Log_Settings);
            Assert.Equal(new[] { "default" }, settings.Recent);

            var changed = new List<string>();
            settings.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            settings.Registration_Name = "Someone";
            settings.Remember_Log_Settings = true;
            // Changing the dictionary in place raises no PropertyChanged, which is why it is
            // absent from the expected list. It is still saved and loaded back.
            settings.Log_Settings["Airfoil"] = true;
            settings.Recent = new List<string> { "saved" };
            settings.Save();
            // Events come in assignment order, one per setter that changed a value.
            Assert.Equal(new[] { "Registration_Name", "Remember_Log_Settings", "Recent" }, changed);

            var loaded = UserSettings.LoadFromFile<TestSettings>(path);
            Assert.Equal("Someone", loaded.Registration_Name);
            Assert.True(loaded.Remember_Log_Settings);
            Assert.True(loaded.Log_Settings["Airfoil"]);
            Assert.Equal(new[] { "saved" }, loaded.Recent);

            // Reset is checked by loading the file again, so it has to write the defaults back,
            // not only clear memory.
            loaded.Reset();
            var reset = UserSettings.LoadFromFile<TestSettings>(path);
            Assert.Equal("", reset.Registration_Name);
            Assert.Empty(reset.Log_Settings);
            Assert.Equal(new[] { "default" }, reset.Recent);
        }

        [Fact]
        public void PlistWrittenByWriterReadsBack() {
            var keys = new PLDictionary();
            // The ampersand and angle brackets have to be escaped by the writer and unescaped by
            // the reader.
            keys.Add("d", new PLString("a & <b>"));
            var root = new PLDictionary();
            root.Add("Key", keys);
            root.Add("Version", new PLNumber(42L));
            // 250 is above 127, so the data has to survive as unsigned bytes.
            root.Add("Blob", new PLData(new byte[] { 0, 1, 2, 250 }));
            var path = Path.Combine(TempFolder(), "key.plist");
            new PLWriter().Write(path, root);

            PLDictionary dict;
            using (var reader = new StreamReader(path)) {
                dict = (PLDictionary)new PLReader().Read(reader);
            }
            Assert.Equal("a & <b>", ((PLString)((PLDictionary)dict["Key"])["d"]).String);
            Assert.Equal(42L, ((PLNumber)dict["Version"]).Integer);
            Assert.Equal(new byte[] { 0, 1, 2, 250 }, ((PLData)dict["Blob"]).Data);
        }

        [Fact]
        public void LocalSystemAnswersForThisMachine() {
            var windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // A known version is expected on Win32NT and only there.
            Assert.Equal(windows, LocalSystem.LocalOSVersion() != LocalSystem.OSVersion.OSVersionUnknown);
            var arch = RuntimeInformation.OSArchitecture;
            // X64 and Arm64 count as 64-bit. Every other architecture counts as not.
            Assert.Equal(arch == Architecture.X64 || arch == Architecture.Arm64, LocalSystem.isSystem64Bit());
        }
    }
}
