/*
 * Checks for software updates, either on demand or on a timer, and reports the result to the user.
 * AutoCheckForLatest compares the saved last-check time with an interval that depends on the
 * release stage. Both check paths send a usage payload built by GetUsage and hand CheckResult to
 * the update system as a callback. CheckResult saves the new check time and shows either the
 * update window or, for manual checks only, an up-to-date or failure alert, dispatched to the WPF
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using Neurotransmitter = SymeZa.Neurotransmitter;
using SymeZa.Epidermis;

using System.IO;
using SymeZa.Hijacker;

namespace SymeZa.Airfoil
{
    class UpdateController
    {
        Neurotransmitter.UpdateSystem _updateSystem;
        Settings _appSettings;
        /// <summary>
        /// With doCheck true, an automatic check may begin from inside the constructor, so settings
        /// must already be loaded when the object is built.
        /// </summary>
        internal UpdateController(string bundleID, bool doCheck, Settings appSettings)
        {
            _appSettings = appSettings;
            _updateSystem = new Neurotransmitter.UpdateSystem(bundleID);
            if (doCheck)
            {
                AutoCheckForLatest();
            }
        }

        /// <summary>
        /// The interval is 14 days for final releases and 1 day otherwise. For example, on a final
        /// build last checked 10 days ago, nextCheck lies 4 days ahead and nothing is sent. The
        /// usage payload is built even when no check follows.
        /// </summary>
        internal void AutoCheckForLatest()
        {
            DateTime lastCheck = _appSettings.Startup_SoftwareUpdate_LastCheck;
            
            //Setting the default increment to 2 weeks.
            int increment = 14;

            //whether it is an available full version or not, updates can be checked on interval
            if (Neurotransmitter.RAVersion.MainAssemblyVersion.CurrentStage != SymeZa.Neurotransmitter.RAVersion.VersionStage.Final)
            {
                //Setting the default increment to every day.
                increment = 1;
            }
            
            DateTime nextCheck = lastCheck.AddDays(increment);
            bool autoCheckEnabled = _appSettings.Startup_SoftwareUpdate_AutoCheck;
            Dictionary<string, object> usage = GetUsage();
            if (autoCheckEnabled && nextCheck <= DateTime.Now)
            {
                // Passes true as the silent flag, so an automatic check with no newer version
                // shows no alert.
                _updateSystem.CheckForUpdate(CheckResult, true, usage);
            }
        }

        internal void CheckForLatest(bool isSilent)
        {
            Dictionary<string, object> usage = GetUsage();
            _updateSystem.CheckForUpdate(CheckResult, isSilent, usage);
        }
        
        /// <summary>
        /// Builds {"SSAggregateStatistics": {activeDevices, visibleDevices, activeCount, statsID},
        /// "SSRecentApps": [names]}. Any exception at any step yields an empty dictionary rather
        /// than a partial one, so a check still proceeds.
        /// </summary>
        Dictionary<string, object> GetUsage() {
            try {
                // load these as three separate strings instead of one dictionary due to potential size impact on settings
                string activeCountsRaw = _appSettings.Speaker_Active_Count;
                string activeRaw = _appSettings.Speaker_Active;
                string visibleRaw = _appSettings.Speaker_Visible;

                // convert to dictionaries
                Dictionary<string, string> activeCounts = Neurotransmitter.UpdateSystem.StringToDictionary(activeCountsRaw);
                Dictionary<string, string> active = Neurotransmitter.UpdateSystem.StringToDictionary(activeRaw);
                Dictionary<string, string> visible = Neurotransmitter.UpdateSystem.StringToDictionary(visibleRaw);

                Dictionary<string, object> usageDescription = new Dictionary<string, object>();

                // Each parsed dictionary is copied into a fresh one before being placed in the
                // payload.
                Dictionary<string, string> activeCountsDictionary = new Dictionary<string, string>();
                foreach (var key in activeCounts.Keys) {
                    activeCountsDictionary.Add(key, activeCounts[key]);
                }
                Dictionary<string, string> activeDictionary = new Dictionary<string, string>();
                foreach (var key in active.Keys) {
                    activeDictionary.Add(key, active[key]);
                }
                Dictionary<string, string> visibleDictionary = new Dictionary<string, string>();
                foreach (var key in visible.Keys) {
                    visibleDictionary.Add(key, visible[key]);
                }

                // Sixteen random bytes become 32 hexadecimal characters once BitConverter's dashes
                // are removed. A new ID is made on every call, so it does not link one check to
                // another.
                var bytesKey = new byte[16];
                using (var random = new System.Security.Cryptography.RNGCryptoServiceProvider()) {
                    random.GetBytes(bytesKey);
                }
                string statsID = BitConverter.ToString(bytesKey).Replace("-", "");            

                usageDescription.Add("activeDevices", activeDictionary);
                usageDescription.Add("visibleDevices", visibleDictionary);
                usageDescription.Add("activeCount", activeCountsDictionary);   
                usageDescription.Add("statsID", statsID);                
              
                Dictionary<string,object> appDict = new Dictionary<string,object>();
                appDict.Add("SSAggregateStatistics", usageDescription);                

                var appList = new List<string>();
                foreach (AudioSource item in _appSettings.Recent_Sources) {
                    // Only the lower-cased file-name part of each recent source's ID is sent. For
                    // example, an ID ending in "\Player.EXE" becomes "player.exe".
                    var appName = Path.GetFileName(item.ID).ToLowerInvariant();
                    appList.Add(appName);
                }
                appDict.Add("SSRecentApps", appList);
                    
                return appDict;
            }
            catch (Exception e) {
                Logger.Write("Exception in usage {0}", e);
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// A null result is ignored completely and the last-check time is not updated. Any non-null
        /// result, even a failed check, resets the timer.
        /// </summary>
        void CheckResult(Neurotransmitter.UpdateResult updateResult)
        {            
			if (updateResult != null)
            {                
                _appSettings.Startup_SoftwareUpdate_LastCheck = DateTime.Now;
				// Saved immediately so the interval survives a restart before the next check.
				_appSettings.Save();
				if (updateResult.isNewer)
                {
                    //Handling this window on the main thread
                    try
                    {
                        // BeginInvoke queues the window on the UI thread and returns at once. The
                        // surrounding catch only covers exceptions raised while queuing, not ones
                        // thrown later inside the lambda.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            System.Drawing.Icon icon = new System.Drawing.Icon(Properties.Resources.AFWIcon, 72, 72);
                            UpdateWindow window = new UpdateWindow(updateResult, ImageConverter.ImageFromIcon(icon));

                            // ShowDialog returns a nullable bool, so only an explicit true opens
                            // the download URL. A closed or cancelled window does nothing.
                            if (window.ShowDialog() == true)
                            {
                                Neurotransmitter.LocalSystem.OpenURL(window.DowloadURL);
                            }

                            if (window != null)
                                window.Dispose();
                        }));
                        
                    }
                    catch (Exception) { }
                                                               
                }
                else
                {
                    // Automatic checks stay quiet unless a newer version exists. Only a
                    // user-started check shows the up-to-date or failure message.
                    if (!updateResult.wasAutoCheck)
                    {
                        string instructionText;
                        string infoText;
                        if (updateResult.checkSucceeded)
                        {
                            instructionText = "You're up to date!";
                            infoText = String.Format("{0} {1} is currently the newest version available.", Assembly.GetExecutingAssembly().GetName().Name, Neurotransmitter.RAVersion.MainAssemblyVersion.ProductVersion);
                        }
                        else
                        {
                            instructionText = String.Format("Update check failed");
                            infoText = String.Format("An error occurred when attempting to check for updates. Please visit the product web page for more information.");
                        }
                        System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            AlertBox.ShowAlert(instructionText, infoText);
                        }));                                            
                    }
                }
            }
        }
    }
}
