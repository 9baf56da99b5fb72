/*
 * Opens the app's windows and pages in response to aggregator events. The constructor subscribes
 * every handler with ThreadOption.UIThread, so Prism calls them on the UI thread, where windows
 * may be created. The handlers open preferences owned by the main window, the bundled manual, the
 * support contact, the about window and alerts, and restore the main window.
 */
using System;
using System.Windows;
using System.IO;
using Microsoft.Practices.Prism.PubSubEvents;

using SymeZa.Neurotransmitter;
using SymeZa.SlipstreamRemote;
using SymeZa.Epidermis;
using System.Windows.Controls;




namespace SymeZa.AirfoilSpeakers
{
	class WindowManager
	{
		IEventAggregator			_eventAggregator;
		AudioController				_audioController;
		Settings					_appSettings;
		Window						_mainWindow;

		public WindowManager(IEventAggregator eventAggregator, Settings appSettings,
							Window mainWindow, AudioController controller)
		{
			_appSettings		= appSettings;
			_mainWindow			= mainWindow;
			_audioController	= controller;
			_eventAggregator	= eventAggregator;

			_eventAggregator.GetEvent<ShowPreferencesEvent>().Subscribe(ShowPreferences, ThreadOption.UIThread);
			_eventAggregator.GetEvent<ShowHelpEvent>().Subscribe(ShowHelp, ThreadOption.UIThread);
			_eventAggregator.GetEvent<ShowSupportFormEvent>().Subscribe(ShowSupportForm, ThreadOption.UIThread);
			_eventAggregator.GetEvent<ShowMainWindowEvent>().Subscribe(ShowMainWindow, ThreadOption.UIThread);
			_eventAggregator.GetEvent<ShowAlertMessageEvent>().Subscribe(ShowAlertMessage, ThreadOption.UIThread);
			_eventAggregator.GetEvent<ShowAboutWindowEvent>().Subscribe(ShowAboutWindow, ThreadOption.UIThread);
		}

		void ShowPreferences(object context)
		{
			// Nothing opens while SingletonWindow reports a window open.
			if (SingletonWindow.IsOpen)
			{
				return;
			}

			var prefsWindow	 = new PreferencesWindow(_appSettings, _audioController, _eventAggregator);
			prefsWindow.Owner = _mainWindow;
			prefsWindow.Show();
		}

		void ShowHelp(object context)
		{
			try {
				var docsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "afs-manual/index.html");
				LocalSystem.OpenURL(string.Format("file://{0}", docsPath));
			}
			catch (Exception e)	{
				Logger.Write("Exception while opening manual: {0}", e);
			}
		}

		void ShowAlertMessage(string message)
		{
			AlertBox.ShowAlert("Airfoil for Windows", message);
		}

		void ShowSupportForm(object context)
		{
			SupportSystem.ContactSupport(Product.Airfoil_Windows);
		}

		void ShowAboutWindow(object context)
		{
			About w = new About();
			w.Show();
		}

		void ShowMainWindow(object context)
		{
			// Restoring Normal first brings a minimised window back before it is activated.
			_mainWindow.WindowState = WindowState.Normal;
			_mainWindow.Activate();
		}
	}
}
