/*
 * Checks for newer versions through UpdateSystem and reports the result. The constructor can run
 * AutoCheckForLatest, which checks only when auto-check is on and the wait since LastUpdateCheck
 * has passed; CheckForLatest checks at once. CheckResult, the callback for both, records the check
 * time. It then shows the update window for a newer version, or an up-to-date or failure alert
 * after a check that was not automatic.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows;

using SymeZa.Epidermis;
using SymeZa.Neurotransmitter;




namespace SymeZa.AirfoilSpeakers
{
	class UpdateController
	{
		UpdateSystem _updateSystem;

		private Settings _appSettings;

		internal UpdateController(string bundleID, bool doCheck, Settings appSettings)
		{
			_appSettings = appSettings;

			_updateSystem = new UpdateSystem(bundleID);

			if (doCheck)
			{
				AutoCheckForLatest();
			}
		}

		internal void AutoCheckForLatest()
		{
			DateTime lastCheck  = _appSettings.LastUpdateCheck;
			// Final builds wait 14 days and others 1. A final build last checked 10 days ago waits
			// 4 more days.
			int waitTimeDays = 14;
			if (RAVersion.MainAssemblyVersion.CurrentStage != RAVersion.VersionStage.Final) {
				waitTimeDays = 1;
			}
			DateTime nextCheck  = lastCheck.AddDays(waitTimeDays);

			if (_appSettings.AutoUpdateCheck && nextCheck <= DateTime.Now)
			{
				_updateSystem.CheckForUpdate(CheckResult, true, null);
			}
		}

		internal void CheckForLatest(bool isSilent)
		{
			_updateSystem.CheckForUpdate(CheckResult, isSilent, null);
		}

		void CheckResult(UpdateResult updateResult)
		{
			// A null result changes nothing, not even LastUpdateCheck.
			if (updateResult != null)
			{
				_appSettings.LastUpdateCheck = DateTime.Now;
				_appSettings.Save();

				if (updateResult.isNewer)
				{
					try { 
						// The dispatcher builds the window on the UI thread, whatever thread the
						// callback runs on.
						Application.Current.Dispatcher.BeginInvoke(new Action(() =>
						{
							var icon = new Icon(Properties.Resources.AFSWicon, new System.Drawing.Size(72, 72));
							using (var w = new UpdateWindow(updateResult, SymeZa.Epidermis.ImageConverter.ImageFromIcon(icon)))
							{
								// ShowDialog returns a nullable bool; only an explicit true opens
								// the download URL.
								if (true == w.ShowDialog())
								{
									LocalSystem.OpenURL(w.DowloadURL);
								}
							}
						}));
					}
					catch (Exception e) {
					}
				}
				else if (!updateResult.wasAutoCheck)
				{
					String instructionText;
					String infoText;

					if (updateResult.checkSucceeded)
					{
						instructionText = "You're up to date!";
						var productName	= Assembly.GetExecutingAssembly().GetName().Name;
						infoText		= String.Format("{0} {1} is currently the newest version available.", productName, RAVersion.MainAssemblyVersion.ProductVersion);
					}
					else
					{
						instructionText 	= String.Format("Update check failed");
						infoText			= String.Format("An error occurred when attempting to check for updates. Please visit the product web page for more information.");
					}

					Application.Current.Dispatcher.BeginInvoke(new Action(() => {
						AlertBox.ShowAlert(instructionText, infoText);
					}));
				}
			}
		}
	}
}
