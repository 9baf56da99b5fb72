/*
 * Checks for software updates, either automatically on a schedule or on request. Each check sends
 * usage data built by GetUsage to UpdateSystem, and the result comes back in CheckResult.
 * CheckResult records the check time and saves settings whenever a result arrives. It then shows
 * an update dialog for a newer version, or an up-to-date or failure notice only for manual checks.
 * Both windows are shown through the application's Dispatcher.
 */
using System;
using System.Collections.Generic;
using SymeZa.AirTunes;
using SymeZa.Neurotransmitter;
using System.Windows;
using System.IO;
using System.Reflection;
using SymeZa.Epidermis;
using SymeZa.Airfoil.Properties;


namespace SymeZa.Airfoil 
{
    class UpdateController
    {
        private UpdateSystem _updateSystem;
        private Settings _appSettings;

        /// <summary>
        /// When doCheck is true, the scheduled check may start from inside construction.
        /// </summary>
        internal UpdateController (string bundleID, bool doCheck, Settings appSettings)
        {
            _appSettings = appSettings;

            _updateSystem = new UpdateSystem (bundleID);

            if (doCheck) {
                AutoCheckForLatest ();
            }
        }

        internal void AutoCheckForLatest ()
        {
            DateTime lastCheckTime = _appSettings.Startup_SoftwareUpdate_LastCheck;

            // Checks are spaced 14 days apart for final builds and 1 day apart for other stages.
            // For example, a last check 10 days ago triggers a check only on a non-final build.
            int daysBeforePrompt = 14;
            if (RAVersion.MainAssemblyVersion.CurrentStage != RAVersion.VersionStage.Final) {
                daysBeforePrompt = 1;
            }

            DateTime timeToPrompt = lastCheckTime.AddDays (daysBeforePrompt);
            bool isAutoCheck = _appSettings.Startup_SoftwareUpdate_AutoCheck;

            var usage = GetUsage ();
            // Requires the auto-check setting. The true flag marks the result as automatic, so an
            // up-to-date result stays silent.
            if (isAutoCheck && timeToPrompt <= DateTime.Now) {
                _updateSystem.CheckForUpdate(CheckResult, true, usage);
            }
        }

        internal void CheckForLatest ()
        {
            var usage = GetUsage ();
            // false marks the check as manual, so CheckResult reports the outcome even when no
            // update exists.
            _updateSystem.CheckForUpdate (CheckResult, false, usage);
        }

        /// <summary>
        /// Builds usage data as "SSAggregateStatistics", holding active and visible devices, active
        /// counts and statsID, plus "SSRecentApps". Any exception is logged and an empty dictionary
        /// is returned, so the update check still runs.
        /// </summary>
        Dictionary<string, object> GetUsage()
        {
            try {
                string activeSpeakersString = _appSettings.Speaker_Active_Count;
                string activeDevicesString = _appSettings.Speaker_Active;
                string visibleDevicesString = _appSettings.Speaker_Visible;
                Dictionary<string, string> activeCountDictionary = UpdateSystem.StringToDictionary (activeSpeakersString);
                Dictionary<string, string> activeDevicesDictionary = UpdateSystem.StringToDictionary (activeDevicesString);
                Dictionary<string, string> visibleDevicesDictionary = UpdateSystem.StringToDictionary (visibleDevicesString);
                var recentApps = _appSettings.Targets_Applications_Recent;
                Dictionary<string, object> aggregateStats = new Dictionary<string, object> ();

                Dictionary<string, string> activeCounts = new Dictionary<string, string>();
                foreach (string key in activeCountDictionary.Keys) {
                    activeCounts.Add (key, activeCountDictionary[key]);
                }
                Dictionary<string, string> activeDevices = new Dictionary<string, string>();
                foreach (string key in activeDevicesDictionary.Keys) {
                    activeDevices.Add (key, activeDevicesDictionary[key]);
                }
                Dictionary<string, string> visibleDevices = new Dictionary<string, string>();
                foreach (string key in visibleDevicesDictionary.Keys) {
                    visibleDevices.Add (key, visibleDevicesDictionary[key]);
                }

                // The 16 random bytes become a 32-character hex string. A new ID is made on every
                // call and is not stored.
                byte[] randomBytes = new byte[16];
                System.Random r = new System.Random ();
                r.NextBytes (randomBytes);
                string statsID = BitConverter.ToString (randomBytes).Replace ("-", "");

                aggregateStats.Add ("activeDevices", activeDevices);
                aggregateStats.Add ("visibleDevices", visibleDevices);
                aggregateStats.Add ("activeCount", activeCounts);
                aggregateStats.Add ("statsID", statsID);

                var finalStats = new Dictionary<string, object>();
                finalStats.Add ("SSAggregateStatistics", aggregateStats);

                List<string> recentList = new List<string>();
                foreach (string appPath in recentApps) {
                    // Only the lowercased file name is kept. For example, a path ending in
                    // "\Apps\Player.EXE" becomes "player.exe".
                    string cleanFileName = Path.GetFileName (appPath).ToLowerInvariant ();
                    recentList.Add (cleanFileName);
                }
                finalStats.Add ("SSRecentApps", recentList);
                return finalStats;
            }
            catch (Exception e) {
                Logger.SharedLogger.Write (Logger.Level.ERROR, "Exception in usage {0}", e);
                return new Dictionary<string, object>();
            }
        }

        private void CheckResult(UpdateResult updateResult)
        {
            // A null result leaves the last-check time unchanged, so the scheduled check will try
            // again.
            if (updateResult != null) {
                _appSettings.Startup_SoftwareUpdate_LastCheck = DateTime.Now;
                _appSettings.Save ();

                if (updateResult.isNewer) {
                    try {
                        // BeginInvoke returns without waiting, so the modal dialog runs later on
                        // the UI thread and this callback's thread does not block.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>{
                            var image = new System.Drawing.Icon(Properties.Resources.AFWIcon, 72, 72);
                            UpdateWindow window = new UpdateWindow(updateResult, ImageConverter.ImageFromIcon(image));
                            var dialogResult = window.ShowDialog();

                            if (dialogResult == true) {
                                // The download URL is opened only when the dialog returns true.
                                LocalSystem.OpenURL (window.DowloadURL);
                            }

                            if (window != null) {
                                window.Dispose();
                            }
                        }));
                    }
                    catch (Exception) {
                        // no logger because the logger isn't thread safe
                    }
                }
                else if (!updateResult.wasAutoCheck) {
                    string instructionText;
                    string infoText;
                    if (updateResult.checkSucceeded) {
                        instructionText = "You're up to date!";
                        infoText = String.Format (
                            "{0} {1} is currently the newest version available.", 
                            Assembly.GetExecutingAssembly ().GetName ().Name, 
                            RAVersion.MainAssemblyVersion.ProductVersion);
                    }
                    else {
                        instructionText = String.Format ("Update check failed");
                        infoText = String.Format ("An error occurred when attempting to check for updates. Please visit the product web page for more information.");
                    }

                    Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        AlertBox.ShowDialog(instructionText, infoText, AlertBoxType.INFO);
                    }));
                }
            }
        }
    }
}
