/*
 * Opens windows and alerts in response to aggregator events, and every subscription asks for
 * delivery on the UI thread, so publishers may raise these events from any thread. The license,
 * network and preferences windows are not opened while SingletonWindow.IsOpen is true. The about
 * window and the effects toggle follow their own rules. The class also shows alerts for failed
 * audio interception and hides the main window from the taskbar on minimize when the settings ask
 * for it.
 */
using Microsoft.Practices.Prism.PubSubEvents;
using System;
using System.Linq;
using System.Windows;
using SymeZa.AirTunes;
using SymeZa.AirTunes.Statistics;
using System.Reflection;
using Microsoft.Win32;
using System.Windows.Forms;
using SymeZa.Neurotransmitter;
using SymeZa.Epidermis;
using System.IO;
using SymeZa.Hijacker;

namespace SymeZa.Airfoil
{
	/// <summary>
	/// Class for managing named windows.
	/// </summary>
	class WindowManager
	{
		IEventAggregator _eventAggregator;
		Settings _appSettings;
		Window _mainWindow;
		/// <summary>
		/// The last effects window created; it is used to close that window on a repeat request and
		/// as the owner of the delete-preset dialog.
		/// </summary>
		EffectsWindow _effectsWindow;
		bool _hasShownTrialMessage;
		SpeakerCabinet _speakers;
		AudioChain _audioChain;

		public WindowManager(IEventAggregator eventAggregator, Settings appSettings, Window mainWindow, SpeakerCabinet speakers, AudioChain audioChain)
		{
			_appSettings = appSettings;
			_mainWindow = mainWindow;
			_speakers = speakers;
			_audioChain = audioChain;

			_eventAggregator = eventAggregator;
			_eventAggregator.GetEvent<ShowPreferencesEvent>().Subscribe(ShowPreferences, ThreadOption.UIThread);
			_eventAggregator.GetEvent<FixerStatusChangedEvent>().Subscribe(ShowTrialWarning, ThreadOption.UIThread);
			_eventAggregator.GetEvent<ShowLicenseWindowEvent>().Subscribe(ShowLicenseWindow, ThreadOption.UIThread);
			_eventAggregator.GetEvent<ShowHelpEvent>().Subscribe(ShowHelp, ThreadOption.UIThread);
			_eventAggregator.GetEvent<ShowSupportFormEvent>().Subscribe(ShowSupportForm, ThreadOption.UIThread);
			_eventAggregator.GetEvent<ShowAboutWindowEvent>().Subscribe(ShowAboutWindow, ThreadOption.UIThread);
			_eventAggregator.GetEvent<ShowMainWindowEvent>().Subscribe(ShowMainWindow, ThreadOption.UIThread);
			_eventAggregator.GetEvent<MainWindowMinimizedEvent>().Subscribe(MainWindowMinimized, ThreadOption.UIThread);

			_eventAggregator.GetEvent<ShowEffectsWindowEvent>().Subscribe(ShowEffectsWindow, ThreadOption.UIThread);
			_eventAggregator.GetEvent<ShowNetworkWindowEvent>().Subscribe(ShowNetworkWindow, ThreadOption.UIThread);
			_eventAggregator.GetEvent<AudioInterceptionStateChanged>().Subscribe(ProcessHijackResult, ThreadOption.UIThread);
		}

		/// <summary>
		/// Only three results produce an alert, and any other status is ignored; the store-app
		/// message inserts status.appName.
		/// </summary>
		void ProcessHijackResult(InterceptStatus status)
		{
			if (status.result == InterceptSourceResult.FatalError) {
				string msgContent = "Airfoil was unable to intercept audio from the selected source. Please try again. If you continue to have trouble, please contact Support.";
				AlertBox.ShowAlert("Unable to Intercept Audio", msgContent, AlertBoxType.Critical);
			}
			else if (status.result == InterceptSourceResult.NoMMFLibs) {
				string msgContent = "In order to capture system audio, your system needs to have the Microsoft Media Framework components installed.\r\n\r\nPlease install these components and try again.";
				AlertBox.ShowAlert("Unable to Capture System Audio", msgContent, AlertBoxType.Critical, false, (r) => {
					// Only "More Info..." opens the page.
					if (r.ButtonClicked != AlertBoxButton.Default)
						return;
					// Chooses the help page by the reported OS version, and the last branch serves
					// every version not matched above.
					LocalSystem.OSVersion ver = LocalSystem.LocalOSVersion();

					if (ver == LocalSystem.OSVersion.OSVersionWin7)
						LocalSystem.OpenURL("https://support.microsoft.com/en-us/kb/968211");
					else if (ver == LocalSystem.OSVersion.OSVersionWinVista)
						LocalSystem.OpenURL("https://support.microsoft.com/en-us/kb/2929699");
					else
						LocalSystem.OpenURL("https://support.microsoft.com/en-us/kb/3099229"); // 8/8.1/10

				}, "More Info...", "Cancel", null
				);
			}
			else if (status.result == InterceptSourceResult.StoreAppInterceptFail) {
				string msgContent = string.Format("Microsoft prevents Airfoil from launching Windows Store apps like {0}.\r\n\r\nPlease launch the app manually first, then try to capture it with Airfoil again.", status.appName);
				AlertBox.ShowAlert("Can’t Launch Windows Store App", msgContent, AlertBoxType.Critical);
			}
		}

		void ShowTrialWarning(object context)
		{
			if (SingletonWindow.IsOpen)
				return;

			// Opened on a fixer status change with the debug flag false and the third constructor
			// argument true, unless a singleton window is already open.
			LicenseWindow window = new LicenseWindow(_appSettings, false, true);
			window.Show();
		}

		void ShowLicenseWindow(bool debugOverride)
		{
			if (SingletonWindow.IsOpen)
				return;

			// The flag comes from the main view model's license command and is true only when
			// Shift was held.
			LicenseWindow window = new LicenseWindow(_appSettings, debugOverride, false);
			window.Show();
		}

		void ShowNetworkWindow(object context)
		{
			if (SingletonWindow.IsOpen)
				return;

			//OK to show the window repeatedly
			Window window = new NetworkWindow(_appSettings, _speakers, _eventAggregator);
			// Setting Owner keeps the window above the main window and closes it along with the
			// main window.
			window.Owner = _mainWindow;
			window.Show();
		}

		void ShowPreferences(object context)
		{
			if (SingletonWindow.IsOpen)
				return;

			Window window = new Preferences(_speakers, _appSettings, _eventAggregator);
			window.Owner = _mainWindow;
			window.Show();
		}

		void ShowHelp(object context)
		{
			try {
				// Resolves the manual against the application base directory and opens it as a
				// file URL; any exception is only logged.
				string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "af-manual/index.html");
				LocalSystem.OpenURL(String.Format("file://{0}", path));
			}
			catch (Exception e) {
				Logger.Write("Exception while opening manual: {0}", e);
			}
		}

		void ShowSupportForm(object context)
		{
			// Publishes true before opening support, whereas the menu's update command publishes
			// false.
			_eventAggregator.GetEvent<CheckForUpdatesEvent>().Publish(true);
			SupportSystem.ContactSupport(Product.Airfoil_Windows);
		}

		void ShowAboutWindow(object context)
		{
			// Not gated by SingletonWindow, so each request opens another about window.
			About window = new SymeZa.Airfoil.About();
			window.Show();
		}

		void ShowMainWindow(object context)
		{
			_mainWindow.WindowState = WindowState.Normal;
			_mainWindow.Activate();
		}

		void MainWindowMinimized(WindowState state)
		{
			// Minimizing hides the taskbar button only when Interface_Systray_Minimize is set; any
			// other state restores the button whatever the setting.
			if (state == WindowState.Minimized) {
				if (_appSettings.Interface_Systray_Minimize)
					_mainWindow.ShowInTaskbar = false;
			} else {
				_mainWindow.ShowInTaskbar = true;
			}
		}

		void ShowEffectsWindow(object ctx)
		{
			// Acts as a toggle: when a singleton window is open and an effects window exists, the
			// request closes that window instead of creating another.
			if (SingletonWindow.IsOpen && _effectsWindow != null) {
				_effectsWindow.Close();
				return;
			}

			// The delete and overwrite-confirmation methods below are passed in as callbacks for
			// the view model to invoke.
			EffectsWindowViewModel viewModel = new EffectsWindowViewModel(_audioChain, _appSettings, ShowDeletePresetWindow, SaveDuplicateConfirmation);
			_effectsWindow = new EffectsWindow(_appSettings);
			_effectsWindow.DataContext = viewModel;

			_effectsWindow.Show();
		}

		bool SaveDuplicateConfirmation()
		{
			// Only the default ("Yes") button confirms the overwrite; any other outcome returns
			// false.
			AlertBoxResult result = AlertBox.ShowModal("Overwrite Preset?", "There is already a preset with this name. Do you want to replace it?", AlertBoxType.Question, false, "Yes", "No", null);

			if (result.ButtonClicked == AlertBoxButton.Default)
				return true;

			return false;
		}

		void ShowDeletePresetWindow()
		{
			PresetDelete window = new PresetDelete(_appSettings);
			window.Owner = _effectsWindow;
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			// ShowDialog blocks until the dialog is closed, so the callback returns only after the
			// user finishes.
			window.ShowDialog();
		}
	}
}
