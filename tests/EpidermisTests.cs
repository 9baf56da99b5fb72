using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Input;
using SymeZa.Epidermis;
using SymeZa.Neurotransmitter;
using Xunit;

namespace SymeZa.Tests {

    public class EpidermisTests {

        internal sealed class TestSettings : UserSettings {
            bool _Enable_Track_Metadata;
            /// <summary>
            /// The property name matches the hiddenPrefs key below, by which the row reaches it.
            /// </summary>
            public bool Enable_Track_Metadata { get => _Enable_Track_Metadata; set => SetProperty(ref _Enable_Track_Metadata, value); }
        }

        // (Its CanExecuteChanged follows WPF's requery, which Mono hasn't: it is not subscribed to here.)
        [Fact]
        public void DelegateCommandRunsItsActionWhereItsPredicateAllows() {
            object ran = null;
            bool allowed = false;
            ICommand command = new DelegateCommand(p => ran = p, p => allowed);

            // The predicate is read on every call, so changing allowed changes the answer.
            Assert.False(command.CanExecute(null));
            allowed = true;
            Assert.True(command.CanExecute(null));

            // The parameter reaches the action unchanged.
            command.Execute("parameter");
            Assert.Equal("parameter", ran);
            // Without a predicate a command can always run.
            Assert.True(new DelegateCommand(p => { }).CanExecute(null));
        }

        [Fact]
        public void IconBecomesBase64PngOfTheSamePixels() {
            Icon icon = SystemIcons.Information;
            // The string holds base64 of PNG bytes.
            byte[] png = Convert.FromBase64String(Epidermis.ImageConverter.Base64StringFromIcon(icon));

            using(var expected = icon.ToBitmap())
            using(var decoded = new Bitmap(new MemoryStream(png))) {
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, decoded.RawFormat);
                Assert.Equal(expected.Size, decoded.Size);
                for(int y = 0; y < expected.Height; y++) {
                    for(int x = 0; x < expected.Width; x++) {
                        // Every pixel is compared, so a lossy or resized encoding fails.
                        Assert.Equal(expected.GetPixel(x, y), decoded.GetPixel(x, y));
                    }
                }
            }
        }

        [Fact]
        public void DebugSettingsWriteLogSwitchesAndHiddenPrefsThroughToTheSettings() {
            var settings = new TestSettings();
            // The switch starts off, so turning it on through the row shows the write.
            settings.Log_Settings["Airfoil"] = false;
            var hiddenPrefs = new Dictionary<string, string> { { "Enable_Track_Metadata", "Enable track metadata" } };
            var viewModel = new DebugSettingsViewModel(settings, null, hiddenPrefs, "Airfoil");

            var log = Assert.Single(viewModel.LogRules);
            Assert.Equal("Airfoil", log.Name);
            log.IsActive = true;
            Assert.True(settings.Log_Settings["Airfoil"]);

            var pref = Assert.Single(viewModel.HiddenPrefs);
            Assert.Equal("Enable track metadata", pref.DisplayName);
            pref.IsActive = true;
            Assert.True(settings.Enable_Track_Metadata);

            // A change made elsewhere reaches the row.
            var changed = new List<string>();
            pref.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            settings.Enable_Track_Metadata = false;
            Assert.False(pref.IsActive);
            // Exactly one notification, named IsActive.
            Assert.Equal(new[] { "IsActive" }, changed);
        }
    }
}
