/*
 * Runs the application as a single instance and assembles its services at startup. Main takes a
 * machine-wide named mutex; a second launch brings the first process's window to the front and
 * exits. Application_Startup then loads settings and builds the event aggregator, logging, signal
 * analyzers, Bonjour check, networking objects, tray icon and window manager, in that order. That
 * order matters because later steps read fields set by earlier ones: the aggregator must exist
 * before networking and the tray icon, and the audio objects before the window is initialized.
 * Closing the window only minimizes it. The app ends only when a QuitApplicationEvent is
 * published, which saves the window position and exits.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SymeZa.Neurotransmitter;
using SymeZa.SlipstreamRemote;
using System.Reflection;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Input;
using System.IO;
using Mono.Zeroconf;
using System.ComponentModel;
using SymeZa.Epidermis;
using Microsoft.Practices.Prism.PubSubEvents;


namespace SymeZa.AirfoilSpeakers 
{
	public partial class App : Application
	{
		
		// Private variables -
		
		private static string appGuid = "Global\\AirfoilSpeakers_6CCBD182-07C8-44d7-90A2-D64DDD57CF97";
		
		private Settings _appSettings;
		private AudioProviderManager _audioProviderManager;
		private AudioController _audioController;
		private SSRClient _ssrClient;
		private EventAggregator _eventAggregator;
		private WindowManager _windowManager;
		private UpdateController _updateController;
		
		private TaskbarIcon _notificationIcon;
		
		// End Private Variables
		

		// Dll imports
		[DllImport("user32.dll")]
		static extern IntPtr SetForegroundWindow(IntPtr hWnd); 
		// End Dll Imports
		
		[STAThread]
		static void Main()
		{
			// The mutex is held inside the using for the whole of app.Run. WaitOne(0) returns at
			// once, and false means another process already owns the mutex.
			using(Mutex mutex = new Mutex(false, appGuid))
			{
				if(!mutex.WaitOne(0, false))
				{
					BringExistingWindowsOfOtherProcessToFront();
					
					Environment.Exit(-1);
					
					return;
				}
				
				App app = new App();
				app.InitializeComponent();
				app.Run();
			}
		}
		
		/// <summary>
		/// Processes are matched first by name and then by full executable path, compared
		/// case-insensitively, so a different program with the same name is skipped. Reading
		/// MainModule can throw for processes this one cannot inspect; the empty catch skips them.
		/// </summary>
		private static void BringExistingWindowsOfOtherProcessToFront()
		{
			Process currentProcess = Process.GetCurrentProcess();
			
			foreach (var process in Process.GetProcessesByName(currentProcess.ProcessName))
			{
				if (process.Id != currentProcess.Id)
				{
					try {
                                            if (process.MainModule.FileName.ToLower() == currentProcess.MainModule.FileName.ToLower()) {
                                                SetForegroundWindow(process.MainWindowHandle);
                                            }
					} catch { }
				}
			}
		}
		
		private void Application_Startup(object sender, StartupEventArgs e)
		{
                    UnhandledExceptionHandler.Install();

                    // Settings live under the local application data folder in
                    // SymeZa\AirfoilSpeakers.pref.
                    string settingsPath = Path.Combine(Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "SymeZa\\AirfoilSpeakers.pref");
                    
                    _appSettings = Settings.LoadFromFile (settingsPath);
                    
                    MainWindow mainWindow = new MainWindow();
                    Application.Current.MainWindow = mainWindow;
					
                    // This must run first among the Configure calls, since ConfigureNetworking,
                    // ConfigureNotificationIcon and WindowManager all read _eventAggregator.
                    ConfigureApplicationEvents();
                    // This may show a modal debug dialog if Shift is held at launch.
                    ConfigureLogging();
                    ConfigureSignalAnalyzers();

                    // Verify that Bonjour is running
                    CheckBonjourConfiguration();
                    
                    // This sets _ssrClient, _audioProviderManager and _audioController, which the
                    // window manager, mainWindow.Initialize and BrowseForServices use below.
                    ConfigureNetworking();
                    ConfigureNotificationIcon();
                    
                    _windowManager = new WindowManager(_eventAggregator, _appSettings, Application.Current.MainWindow, _audioController);
                    
                    mainWindow.Initialize(_appSettings, _audioProviderManager, _eventAggregator, _audioController);

                    _ssrClient.BrowseForServices ();

                    // Both saved coordinates must be above -1000 to be restored. For example, Left
                    // -1200 with Top 200 keeps the window's default position.
                    if(_appSettings.Main_Position_Top > -1000 && _appSettings.Main_Position_Left > -1000)
                    {
                        mainWindow.Left = _appSettings.Main_Position_Left;
                        mainWindow.Top = _appSettings.Main_Position_Top;
                    }

                    _updateController = new UpdateController ("com.symeza.airfoilsatellitewindows", true, _appSettings);
					
					mainWindow.Closing += new System.ComponentModel.CancelEventHandler(OnMainWindowClosing);

					mainWindow.Show();
		
					// The window is shown first and then minimized, so it exists before its state
					// changes.
					if (_appSettings.StartMinimized) {
						mainWindow.WindowState = WindowState.Minimized;
					}
		}
		
		/// <summary>
		/// Every close request is cancelled and turned into a minimize. Quitting goes through
		/// QuitApplicationEvent instead.
		/// </summary>
		void OnMainWindowClosing (object sender, CancelEventArgs e)
		{
			Application.Current.MainWindow.WindowState = WindowState.Minimized;
			e.Cancel = true;
		}
		
		private void ConfigureNotificationIcon()
		{
			_notificationIcon = (TaskbarIcon)FindResource("AFSWNotificationIcon");
			
			var vm = new NotificationIconViewModel(_appSettings, _eventAggregator, ShowNotificationIconMessage);
			
			_notificationIcon.DataContext = vm;

			_notificationIcon.TrayContextMenuOpen += delegate {
				
				// Holding either Shift key while the tray menu opens turns on the stats display
				// for that opening.
				vm.ShowStats = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
				
			};
		}
		
		private void ShowNotificationIconMessage(string title, string message, BalloonIcon icon)
		{
			_notificationIcon.ShowBalloonTip(title, message, icon);
		}
		
		private void ConfigureNetworking()
		{	
			var address = NetworkSettings.PrimaryMacAddress(false);
			
			// The client name combines the primary MAC address and the configured host name, as
			// "address@host".
			string uniqueName = string.Format("{0}@{1}", address, _appSettings.HostName);
			
			_ssrClient = new SSRClient(uniqueName);
			
			_audioProviderManager = new AudioProviderManager(_appSettings, _ssrClient, _eventAggregator);
			
			_audioController = new AudioController (_eventAggregator, _appSettings, _audioProviderManager);
		}
		
		private void ConfigureApplicationEvents()
		{
			_eventAggregator = new EventAggregator ();

			// Both handlers are marshalled to the UI thread, because they touch the main window
			// and the tray icon.
			_eventAggregator.GetEvent<QuitApplicationEvent> ().Subscribe (QuitApplication, ThreadOption.UIThread);
			_eventAggregator.GetEvent<CheckForUpdatesEvent> ().Subscribe (CheckForUpdates, ThreadOption.UIThread);
		}
		
		private void CheckForUpdates (object context)
		{
			_updateController.CheckForLatest (false);
		}
		
		private void QuitApplication (object context)
		{
			// The position is saved here because the window's own Closing path is cancelled and
			// never finishes a close.
			_appSettings.Main_Position_Left = Application.Current.MainWindow.Left;
			_appSettings.Main_Position_Top = Application.Current.MainWindow.Top;
			_appSettings.Save();
			
			_notificationIcon.Visibility = Visibility.Collapsed;
			
			// The process is ended by Environment.Exit one second later, on a continuation thread,
			// rather than by Application.Shutdown.
			Task.Delay(1000).ContinueWith(t => Environment.Exit(0));
		}
		
		private void ConfigureSignalAnalyzers()
		{
			try {
			
				Logger.Write ("Configuring analyzers");
				
				var signalAnalyzers = new BaseRegistrationAnalyzer[] {
					
					new RASN2RegistrationAnalyzer("ICED", "<ANALYZER_KEY_1>", "3", new uint[] { }),
					
					new RASN2RegistrationAnalyzer("BLUE", "<ANALYZER_KEY_2>", "3", new uint[] { }),
					
				};
				
				DefaultsManager.SharedManager.Key = _appSettings.Registration_Key;
				DefaultsManager.SharedManager.Message = _appSettings.Registration_Name;
				DefaultsManager.SharedManager.Analyzers = signalAnalyzers;
			
			} catch (Exception e) {
				
				// Failures are only logged, so startup goes on without analyzers.
				Logger.Write ("Exception coniguration signal analyzers {0}", e);
				
				if (DefaultsManager.SharedManager == null) {
					Logger.Write ("Shared Manager not allocated");
				}
			}
		}
		
		private void ConfigureLogging()
		{
			// This writes the entry back using its default when it is missing, so the indexer read
			// further down finds the key.
			_appSettings.Log_Settings ["Airfoil Satellite"] = _appSettings.Log_Settings.GetValueOrDefault ("Airfoil Satellite");
			
			if(Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
			{
				var keyNames = new Dictionary<string, string>() {
				
					{ "Obscure_Code_In_License_Window", "Obscure code in license window" },
				
				};

				DebugSettings debugSettings = new DebugSettings(_appSettings, keyNames, "Airfoil Satellite");
				
				debugSettings.ShowDialog ();
				
			}
			
			Logger.Exclusions = new List<string>();

			if (_appSettings.Log_Settings ["Airfoil Satellite"]) {
				Logger.Activate ();
			}
			
			// When settings are not remembered, they are cleared and saved after being applied, so
			// they affect only this run.
			if (_appSettings.Remember_Log_Settings == false) { 
				_appSettings.Log_Settings.Clear ();
				
				_appSettings.Save ();
			}
			
			Logger.Write ("Airfoil Satellite for Windows {0}", ProductVersion ());
			Logger.Write (LocalSystem.OSVersionString ());
			Logger.Write (LocalSystem.FrameworkVersion ());      
		}
		
		/// <summary>
		/// If the Bonjour service is not started, an alert offers OK to start it or Cancel to shut
		/// the application down. Any exception, such as the service not existing, is logged and
		/// shown in an alert, followed by a shutdown.
		/// </summary>
		private void CheckBonjourConfiguration()
		{
			try {
				
				var bonjourService = new WindowsService("Bonjour Service");

				if(bonjourService.IsServiceStarted() == false)
				{
					string title = "Zeroconf Could Not Be Found";
					string message = "Airfoil Satellite requires the Zeroconf (Bonjour) service to find and connect to remote speakers,"
						+ "which does not appear to be running properly.\r\n\r\nClick Ok to have Airfoil automatically re-activate"
						+ " Zeroconf so it can find remote outputs.";
					
					AlertBox.ShowAlert (title, message, AlertBoxType.Warning, false, delegate(AlertBoxResult r) {

						if(r.ButtonClicked == AlertBoxButton.Default)
						{
							bonjourService.Start();
						}
						// We need to quit because we can't find Remote Partners
						else
						{
							Application.Current.Shutdown();
						}
					}, "OK", "Cancel", null);
				}
			
			} catch(Exception e) {
				Logger.Write ("Bonjour error while starting speakers {0}", e);
				
				string t = "Unable to start Zeroconf";
				string m = "Airfoil was unable to start the Zeroconf (Bonjour) service.\r\nPlease start this service manually"
									+ " and then retry Airfoil, or contact support for more information.";
				
				AlertBox.ShowAlert(t, m, AlertBoxType.Warning);
				
				Application.Current.Shutdown();
			}
		}
		
		/// <summary>
		/// This returns the entry assembly's informational version, or null when it has no such
		/// attribute.
		/// </summary>
		private string ProductVersion()
		{
			var att = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
				as AssemblyInformationalVersionAttribute[];
			
			if (att != null && att.Length > 0) {
				return att[0].InformationalVersion;
			}
			
			return null;
		}
	}
}
