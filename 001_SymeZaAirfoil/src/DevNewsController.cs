/*
 * Checks for developer news once at construction and again on each GetDevNews call, passing
 * DevNews the stored last-check date, interval and last news UUID. The callback decides whether to
 * show the news window. It then saves the new check date, interval, UUID and display count, and
 * may start an update check.
 */
using SymeZa.Epidermis;
using SymeZa.Neurotransmitter;
using System;
using System.Windows;

namespace SymeZa.Airfoil
{
    class DevNewsController
    {
        private DevNews _devNewsSystem;
        private UpdateController _updateController;
        private Settings _appSettings;

        internal DevNewsController(string bundleID, UpdateController updateController, Settings appSettings)
        {
            _appSettings = appSettings;

            _devNewsSystem = new DevNews(bundleID);
            _updateController = updateController;

            GetDevNews(false);
        }

        internal void GetDevNews(bool forceCheck)
        {
            DateTime checkDate = _appSettings.Last_Dev_News_Check;
            int checkInterval = _appSettings.Dev_News_Check_Interval;
            string lastUUID = _appSettings.Last_Dev_News_UUID;

            _devNewsSystem.CheckForNews(NewsCallback, checkDate, checkInterval, forceCheck, lastUUID);
        }

        private void NewsCallback(NewsResult result)
        {
            try
            {
                if (result.checkSucceeded)
                {
                    string lastShownUUID = _appSettings.Last_Dev_News_UUID;
                    int displayCount = _appSettings.Dev_News_Display_Count;

                    // The display count belongs to one news item, so a new UUID restarts it at
                    // zero.
                    if (lastShownUUID != result.newsUUID)
                    {
                        displayCount = 0;
                    }

                    // For example, with a limit of 3 and the same UUID already shown twice, the
                    // window is shown once more and 3 is stored. Later checks of that item then
                    // show nothing.
                    if (result.displayNews && (displayCount < result.newsDisplayLimit))
                    {
                        // The window is built through the application dispatcher because WPF
                        // windows must be created on the UI thread. The count rises as soon as the
                        // show is queued.
                        Application.Current.Dispatcher.BeginInvoke((Action)( () =>
                        {
                            NewsWindow newsWindow = new NewsWindow(result.windowTitle, result.fullNewsURL, result.windowSize);
                            newsWindow.Show();
                        }));
                        displayCount++;
                    }

                    _appSettings.Last_Dev_News_Check = result.checkDate;
                    _appSettings.Dev_News_Check_Interval = result.checkInterval;
                    _appSettings.Last_Dev_News_UUID = result.newsUUID;
                    _appSettings.Dev_News_Display_Count = displayCount;
                    _appSettings.Save();
                }
                // Runs whether or not the news check succeeded.
                if (result.checkForUpdate)
                {
                    _updateController.CheckForLatest(true);
                }
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't show dev news: {0}", e);
            }
        }
    }
}
