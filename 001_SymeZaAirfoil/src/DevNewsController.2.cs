/*
 * Polls a news service for this bundle and shows a news item in a dialog until a per-item display
 * limit is reached, keeping the check state in the settings object. The constructor starts a check
 * at once. GetDevNews passes the stored check date, interval and last news UUID to the news
 * system. NewsCallback receives the result, updates and saves those same settings, and may start
 * an update check.
 */
using System;
using System.Windows;
using Logger = SymeZa.Logger;
using Epidermis = SymeZa.Epidermis;

using Neurotransmitter = SymeZa.Neurotransmitter;

namespace SymeZa.Airfoil
{
    class DevNewsController
    {
        private Neurotransmitter.DevNews _devNewsSystem;
        private UpdateController _updateController;
        private Settings _appSettings;

        /// <summary>
        /// All three fields are assigned before the first GetDevNews call, because NewsCallback
        /// reads both the settings and the update controller.
        /// </summary>
        internal DevNewsController(string bundleID, UpdateController updateController, Settings appSettings)
		{
            _appSettings = appSettings;
            _devNewsSystem = new Neurotransmitter.DevNews(bundleID);
            _updateController = updateController;

            GetDevNews(false);
        }
        
        internal void GetDevNews(bool forceCheck)
        {
            DateTime lastCheckDate = _appSettings.Last_Dev_News_Check;
            int checkInterval = _appSettings.Dev_News_Check_Interval;
            string lastNewsUUID = _appSettings.Last_Dev_News_UUID;
            
            _devNewsSystem.CheckForNews(NewsCallback, lastCheckDate, checkInterval, forceCheck, lastNewsUUID);
        }

        private void NewsCallback(Neurotransmitter.NewsResult result)
        {
            try
            {
                if (result.checkSucceeded == true)
                {
                    var newsUUID = _appSettings.Last_Dev_News_UUID;
                    var newsDisplayCount = _appSettings.Dev_News_Display_Count;
                    // The display count belongs to one news item: a result with a different UUID
                    // restarts it, so with a limit of 1 a new item is shown once and then
                    // suppressed.
                    if(newsUUID != result.newsUUID)
                    {
                        newsDisplayCount = 0;
                    }

                    if (result.displayNews == true && newsDisplayCount < result.newsDisplayLimit)
                    {
                        // BeginInvoke queues the modal window on the UI dispatcher and returns at
                        // once, so the count is incremented and saved without waiting for the
                        // dialog to close.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Epidermis.NewsWindow newsWindow = new Epidermis.NewsWindow(result.windowTitle, result.fullNewsURL, result.windowSize);
                            newsWindow.ShowDialog();
                        }));
                    
                        newsDisplayCount++;
                    }
                    
                    _appSettings.Last_Dev_News_Check = result.checkDate;
                    _appSettings.Dev_News_Check_Interval = result.checkInterval;
                    _appSettings.Last_Dev_News_UUID = result.newsUUID;
                    _appSettings.Dev_News_Display_Count = newsDisplayCount;
                    
                    _appSettings.Save();
                }

                // The update check depends only on this flag, so it runs even when the news check
                // failed.
                if (result.checkForUpdate == true)
                {
                    _updateController.CheckForLatest();
                }
            }
			catch( Exception e )
			{
                Logger.SharedLogger.Write("Couldn't show dev news: {0}", e);
			}
        }
    }
}
