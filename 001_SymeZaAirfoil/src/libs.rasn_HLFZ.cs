/*
 * Defines two WPF dialogs and a static table of unsigned values. The About window shows the
 * product name and a shortened version number, and closes on a marquee click or when it loses
 * focus. DebugSettings builds checkbox lists from the shared log settings and from three hidden
 * preferences. When it closes, it writes every checkbox state back and saves both settings stores.
 * Its reset button clears preferences, deletes user.config files, removes the user lists, disables
 * instant-on and logging, and then restarts the application and kills the current process.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Security.Cryptography;
using System.Windows.Threading;
using System.Diagnostics;

namespace SymeZa.Airfoil {
/// <summary>
/// Holds only the static skipList array and an empty constructor.
/// </summary>
internal class __banList_rasn_HLFZ
{
    public __banList_rasn_HLFZ() { }

    /// <summary>
    /// Public static array of 32-bit unsigned values; its last five entries are zero.
    /// </summary>
    public static uint[] skipList = new uint[] {164406038, 1475949154, 377361337, 2272512984, 2388242137, 235431315, 3251220457,
        274824937, 2952620134, 122817954, 292387249, 1893301997, 3647705991, 3098208304, 2973369320, 519582802, 3137537659, 1160995605,
        2315564685, 4039354528, 687282601, 1492441790, 3082618544, 1285411651, 3653365556, 790694990, 51365032, 668377951, 2278536608,
        1916256715, 915796729, 444139037, 3268214642, 1582678447, 4136865251, 1081463974, 320599933, 680746495, 4126117295, 3926008570,
        1338516772, 930266143, 790099609, 526664962, 1313701522, 1406262275, 3630524801, 1654550262, 2143913505, 1908481308, 1447471111,
        997620350, 859301601, 1321243681, 4227107225, 1491741292, 3680698671, 1270041880, 45053433, 3385686329, 2068687594, 3870265773,
        2255565807, 1779851158, 3619982608, 2152173723, 13049464, 3334360033, 535381474,
        2432555176, 2302775960, 962652498, 2002644626, 2846899532, 3769327849, 2320977755, 287078724,
        1125112686, 3520435019, 3809886487, 2413407262, 3768116148, 3459938189, 1421695108, 1914949420, 2508547713, 3657344970, 1705197729,
        384702874, 3550574444, 2524327126, 1403838987, 333028239, 3097912581, 2698963397, 2563922027, 3660885459, 430992552, 1767931819,
        935214655, 2566516264, 2451906841, 2260987323, 1211016006, 231652019, 2681568120, 1285599611, 3803629998, 2399031383, 3765150063,
        3137108910, 2407902684, 3202724847, 1731691492, 2227102902, 3276066052, 2050206245, 2386907416, 1399459577, 311580673, 3320039529,
        2543147166, 4051274410, 3093099041, 147438238, 3787618702, 4229528671, 1531660476, 3152968219, 2657507236, 3944293995, 3812696335,
        1108672792, 3905414043, 2301911503, 4145434849, 1406820544, 3932878802, 2833789286, 3721824467, 4186766144, 442615408, 1762162512,
        1479707024, 4186795849, 4217730412, 1994729214, 4191968279, 4046383615, 2906438716, 0, 0, 0, 0, 0 };
}

}

namespace SymeZa.Airfoil {
    internal partial class About : Window
    {
        /// <summary>
        /// Set just before Close so that Window_Deactivated, which closes the window whenever it is
        /// not already closing, does not start a second close.
        /// </summary>
        bool _closing = false;

        public About()
        {
            InitializeComponent();

            theMarquee.MouseDownOnMarquee += new RoutedEventHandler(theMarquee_MouseDownOnMarquee);

            this.lblProduct.Content = Neurotransmitter.RAVersion.GetMainAssemblyProduct();

            // Removes a single trailing ".0" only: "2.1.0" shows as "v2.1", "3.0.0" as "v3.0", and
            // "4.2.1" is left as "v4.2.1".
            string versNum = Neurotransmitter.RAVersion.MainAssemblyVersion.ProductVersion;
            if(versNum.EndsWith(".0"))
                versNum = versNum.Substring(0, versNum.Length- 2); // -2 == ".0"
            lblVersion.Text = "v" + versNum;
        }

        void theMarquee_MouseDownOnMarquee(object sender, RoutedEventArgs e)
        {
            // Null event args are fine here because CloseWindow never reads its arguments.
            this.CloseWindow(this, null);
        }

        private void CloseWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _closing = true;
            Close();
        }

        /// <summary>
        /// Clicking anywhere outside the About window dismisses it.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            if(!_closing)
                CloseWindow(this, null);
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Assumes the click came from a Hyperlink element, and passes its NavigateUri as a
            // string to the system URL opener.
            Neurotransmitter.LocalSystem.OpenURL(((Hyperlink) e.OriginalSource).NavigateUri.ToString());
        }
    }
}

namespace SymeZa.Airfoil {
    internal partial class DebugSettings : Window
    {
        /// <summary>
        /// Shared log settings instance; Window_Closing updates and saves it.
        /// </summary>
        private LogSettings _logSettings;

        /// <summary>
        /// Application settings passed in by the caller; hidden-preference checkboxes are read from
        /// and written back to it.
        /// </summary>
        private Settings _appSettings;

        public DebugSettings(Settings appSettings)
        {
            _appSettings = appSettings;

            // InitializeComponent must run first, because the populate methods fill the list boxes
            // it creates.
            InitializeComponent();

            _logSettings = LogSettings.SharedLogSettings;

            PopulateDebugLogs();
            PopulateHiddenPrefs();

            if(_logSettings.ShouldRememberLevels)
                chkRemember.IsChecked = true;
        }

        /// <summary>
        /// Each entry's Tag is the exact name of a Settings property. Window_Closing looks the
        /// property up by that name, so the label can change freely but the tag must not.
        /// </summary>
        private void PopulateHiddenPrefs()
        {
            CheckBox itm = MakeCheckedListEntry("Obscure code in license window", _appSettings.Obscure_Code_In_License_Window, "Obscure_Code_In_License_Window");
            lbHiddenPrefs.Items.Add(itm);

            itm = MakeCheckedListEntry("Enable track metadata", _appSettings.Enable_Track_Metadata, "Enable_Track_Metadata");
            lbHiddenPrefs.Items.Add(itm);

            itm = MakeCheckedListEntry("Show speaker synchronization sliders", _appSettings.Show_Sync_Sliders, "Show_Sync_Sliders");
            lbHiddenPrefs.Items.Add(itm);
        }

        private void PopulateDebugLogs()
        {
            foreach (KeyValuePair<string, bool> log in _logSettings.DebugLogs)
            {
                // Logs whose names start with "SymeZa." are not listed. Window_Closing only
                // saves listed entries, so those logs keep their current state.
                if (!log.Key.StartsWith("SymeZa."))
                {
                    CheckBox itm = MakeCheckedListEntry(log.Key, log.Value);
                    lbDebugLogs.Items.Add(itm);
                }
            }
        }

        /// <summary>
        /// The tag is optional. Debug log entries get none and are identified by their Content
        /// instead.
        /// </summary>
        private CheckBox MakeCheckedListEntry(string content, bool isChecked, object tag = null)
        {
            var style = this.FindResource("ListCheckboxStyle") as Style;
            CheckBox itm = new CheckBox();
            itm.Content = content;
            itm.IsChecked = isChecked;
            itm.Style = style;
            if(tag != null)
                itm.Tag = tag;

            return itm;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is reset unless the user picks Okay in the warning dialog.
            if(Epidermis.AlertBoxResult.Okay == Epidermis.AlertBox.ShowDialog("Factory Reset", "Are you sure you want to reset all of your Airfoil application settings?", Epidermis.AlertBoxType.WarningQuestion, Epidermis.AlertBoxButtons.CancelOkay))
            {
                // reset prefs
                try
                {
                    // A failed reset is logged and the remaining cleanup steps still run.
                    _appSettings.Reset();
                }
                catch (Exception ex)
                {
                    Logger.Logger.SharedLogger.Write("Exception resetting prefs: {0}", ex);
                };

                // delete config
                string pathWithinUserProfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SymeZa");
                if (Directory.Exists(pathWithinUserProfile))
                {
                    // Removes every user.config file in any subfolder under
                    // LocalApplicationData\SymeZa. A file that cannot be deleted is logged and
                    // skipped.
                    String[] configFiles = Directory.GetFiles(pathWithinUserProfile, "user.config", SearchOption.AllDirectories);
                    foreach (String configFile in configFiles)
                    {
                        try
                        {
                            File.Delete(configFile);
                        }
                        catch (Exception e6)
                        {
                            Logger.Logger.SharedLogger.Write("Exception deleting old config file: {0}", e6);
                        }
                    }
                }

                // reset whitelists
                Neurotransmitter.SystemWhiteList.CurrentWhiteList.RemoveUserList("userWhite.dat");
                // Both the user whitelist and blacklist files are removed, so the system whitelist
                // is left with its non-user entries.
                Neurotransmitter.SystemWhiteList.CurrentWhiteList.RemoveUserList("userBlack.dat");

                // remove instanton
                Neurotransmitter.InstantOn.DisableInstantHijack(new System.Windows.Interop.WindowInteropHelper(this).Handle);

                // reset logs
                this._logSettings.DisableAllLogs();

                // restart
                Neurotransmitter.Restart.RestartApp();
                // Runs after RestartApp is requested, so the current process ends at once. Because
                // of that, Window_Closing never runs and the reset settings are not overwritten
                // with the dialog's checkbox states.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Saves on every close path, whether the window is closed with the button or otherwise.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            foreach(CheckBox logChk in lbDebugLogs.Items)
            {
                bool b = logChk.IsChecked.Value;
                string s = (string)logChk.Content;
                // The checkbox Content is the log name that PopulateDebugLogs copied from the
                // DebugLogs key.
                _logSettings.SetLogActive(s, b);
            }
            _logSettings.ShouldRememberLevels = chkRemember.IsChecked.Value;
            // Save runs only after all log states and the remember flag have been set, so one
            // write holds every change.
            _logSettings.Save();

            foreach(CheckBox hiddenChk in lbHiddenPrefs.Items)
            {
                // Assigns the boxed checked state to the Settings property named by the Tag, using
                // reflection.
                typeof(Settings).GetProperty((string)hiddenChk.Tag).SetValue(_appSettings, hiddenChk.IsChecked, null);
            }
            // Persists the hidden preferences only after the loop has assigned all three.
            _appSettings.Save();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Brings the dialog to the foreground and gives it focus once it has loaded.
            this.Activate();
        }
    }
}
