using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.Neurotransmitter;
using SymeZa.Epidermis;
using Hardcodet.Wpf.TaskbarNotification;

using System.IO; // Path

namespace SymeZa.Airfoil
{
    internal partial class App : Application
    {
        // Global ID to: A) keep multiple copies from running, and B) to find prior instances
        private static string appGuid = "Global\\Airfoil_D127B4AD-27D1-46ab-BF8A-8AE9748FD796";

        // High level objects in use for the duration of the application.
        Settings _appSettings;
        EventAggregator _eventAggregator;
        MetadataController _metadataProvider;
        SourceInterface _sourceInterface;
        AirTunes.SpeakerCabinet _speakers;
        AudioChain _audioChain;
        TaskbarIcon _notifyIcon;
        UpdateController _updateController;
        DevNewsController _devnewsController;
        WindowManager _windowManager;

        // We have to handle a couple operations specially, and have imports to do so...
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Main entry point. Because Airfoil isn't a WPF app in the typical sense -- it always
        /// resides in the taskbar, we have to create it in this specific manner.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Check: not already running.  In that instance, we quit immediately.
            using (var mutex = new System.Threading.Mutex(false, App.appGuid))
            {
                // Zero timeout, so the test never waits. The Global\ prefix puts the name in the
                // namespace shared by all sessions, so an instance under another logged-in user
                // also makes this fail, which is why the message speaks of switching users.
                if (!mutex.WaitOne(0, false))
                {
                    // Let the user know they may not be able to transmit...
                    var short_message = "Fast User Switching Is Not Supported";
                    var long_message = "As audio playback can behave unexpectedly when switched " +
                                       "out of an account, Airfoil is not supported for use when " +
                                       "switching between users.\r\n\r\nPlease quit Airfoil " +
                                       "under other users, then re-launch it here.";
                    // Modal, so that it is read before the exit below.
                    Epidermis.AlertBox.ShowModal(short_message, long_message, Epidermis.AlertBoxType.Information, false, "OK");

                    // Ensure the proper Airfoil is being shown...
                    BringExistingWindowsOfOtherProcessToFront();

                    // Then bail out...
                    Environment.Exit( -1 );
                    return;
                }

                // The App is built only once the mutex is owned, and Run sits inside the using
                // block, so the name stays claimed until the application exits.
                var app = new App();
                app.InitializeComponent();
                app.Run();
            }
        }

        /// <summary>
        /// Matches by process name, then by full executable path compared without regard to case,
        /// so another program with the same name is not brought forward.
        /// </summary>
        private static void BringExistingWindowsOfOtherProcessToFront()
        {
            Process currentProcess = Process.GetCurrentProcess();
            foreach (var existing in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                // is it not this process?
                if (existing.Id != currentProcess.Id)
                {
                    // MainModule can throw for a process this one may not inspect, such as one in
                    // another session; such a process is skipped.
                    try
                    {
                        // is it our same product? (so I don't focus in on iTunes or something if I happen to be using the same name)
                        if (existing.MainModule.FileName.ToLower() == currentProcess.MainModule.FileName.ToLower())
                        {
                            // For a process with no visible main window, MainWindowHandle is
                            // IntPtr.Zero.
                            SetForegroundWindow(existing.MainWindowHandle);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        // Launch point. Application has started.
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Hook up our last-chance handler for exceptions...
            UnhandledExceptionHandler.Install();

            // Load our settings into app.
            var app_settings_path = Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                  @"SymeZa\Airfoil.pref" );
            // Settings come first because nearly every step below reads them.
            _appSettings = Settings.LoadFromFile(app_settings_path);
            // OnSetingsChanged uses _speakers, which stays null until ConfigureAudio runs, so
            // Enable_Bluetooth and OutputDevice must not change before then.
            _appSettings.PropertyChanged += OnSetingsChanged;

            // Configure our event aggregator (our global "tell everyone something happened" store)
            ConfigureApplicationEvents();

            // Make our window!
            var window = new MainWindow();
            Application.Current.MainWindow = window;

            // Logging is set up before the service checks so their failures reach the log. Holding
            // Shift here opens a debug dialog that holds up startup until it is closed.
            ConfigureLogging();
            ConfigureSignalAnalyzers();
            // Both checks run before ConfigureAudio, which needs Bonjour to build the speaker
            // cabinet. Shutdown does not end this method, so a check that shut the app down, or a
            // cabinet that could not be built, ends startup here.
            if( !CheckBonjourConfiguration() || !CheckWMIConfiguration() )
            {
                return;
            }

            // Our key controllers.
            ConfigureAudio();
            if( _audioChain == null )
            {
                return;
            }

            // Configure our Taskbar Icon.
            ConfigureNotificationIcon(_appSettings, _eventAggregator, _speakers);

            // Needs _audioChain, so ConfigureAudio must have run. The view model reaches the
            // window only through the two key binding delegates.
            var vm = new MainWindowViewModel(_appSettings, _eventAggregator, _speakers,
                                             new Action(window.ClearTransmitBindings),
                                             (k) => window.AddTransmitBinding(k),
                                             _audioChain.HasActiveEffects);
            window.Closing += OnMainWindowWillClose;
            // DataContext must be set before Initialize, which casts it to MainWindowViewModel to
            // read the initial effects state.
            window.DataContext = vm;
            // Takes _notifyIcon, so ConfigureNotificationIcon must run first. Initialize also
            // stores the settings and aggregator that OnLoaded and OnStateChanged use, so it must
            // come before Show.
            window.Initialize(_speakers, _audioChain.Meters, _eventAggregator, _appSettings, _notifyIcon);

            // Our window managers -- to help orchestrate the window positioning.
            _windowManager = new WindowManager(_eventAggregator, _appSettings, window, _speakers, _audioChain);

            // We're ready to go!
            _speakers.Start();
            window.Show();

            // Start our updaters
            ConfigureUpdaters();
        }

        // In most cases, we pass the whole App Settings object to things. In some key
        // cases we want to send updates to other objects.
        void OnSetingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The property is matched by a plain string, so renaming Enable_Bluetooth breaks this
            // forwarding without any compile error.
            if( e.PropertyName == "Enable_Bluetooth" )
            {
                _speakers.BluetoothEnabled = _appSettings.Enable_Bluetooth;
            }
            else if( e.PropertyName == "OutputDevice" )
            {
                // A new output device takes effect at once.
                _speakers.TheLocalSpeaker.ResetAudioPlayer(_appSettings.OutputDevice);
            }
        }

        // Closing window.
        void OnMainWindowWillClose(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Confirm...
            if( (_speakers != null) && _speakers.HasActiveSpeakers() && !ConfirmQuit() )
            {
                // Cancelling keeps the window open and skips both the position save and DoQuit.
                e.Cancel = true;
                return;
            }

            // User has agreed to quit...

            // Save window position (so not to be included in doQuit call)
            if (_appSettings != null)
            {
                // Read back in MainWindow.OnLoaded, where a value of -1000 or below on either axis
                // means no saved position.
                _appSettings.Main_Position_Left = Application.Current.MainWindow.Left;
                _appSettings.Main_Position_Top = Application.Current.MainWindow.Top;
            }

            // Let the program proper handle things as needed.
            DoQuit();
        }

        /// <summary>
        /// Called from the window's Closing handler. Speakers are disconnected before the cabinet
        /// is stopped, then the settings are saved. The 250 ms sleep blocks the UI thread before the
        /// tray icon is hidden and the application shuts down.
        /// </summary>
        void DoQuit()
        {
            // Stop transmitting...
            if (_speakers != null)
            {
                _speakers.DisconnectAll();
                _speakers.Stop();
            }

            // Keep the settings, the window position among them, as the receiver does at quit.
            if (_appSettings != null)
            {
                _appSettings.Save();
            }

            System.Threading.Thread.Sleep(250);

            // hide icon.
            if (_notifyIcon != null)
            {
                _notifyIcon.Visibility = System.Windows.Visibility.Collapsed;
            }

            // Shut er down.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Returns true when the quit may go ahead: at once if the prompt is suppressed, otherwise
        /// only when Yes is clicked.
        /// </summary>
        bool ConfirmQuit()
        {
            // Ugh. Another Mac relic where we automatically quit after the window is closed.
            // Trouble is, if someone's in the middle of transmitting, and they meant to just
            // close the window, they lose their encoders, which will piss them off and
            // sometimes have us look bad, public relations wise.

            // This suppression is stored per user, so each account will have to opt-out
            if( (_appSettings != null) && _appSettings.Suppress_Quit_Confirmation )
            {
                return true;
            }

            // Show the window...
            var title = "Confirm Quit";
            var message = "Airfoil is currently transmitting. Are you sure you want to quit?";
            // ShouldSuppress is stored whichever button is clicked. Ticking the box and answering
            // No still stops every later prompt, and later quits then go ahead without asking.
            var result = Epidermis.AlertBox.ShowModal(title, message, Epidermis.AlertBoxType.Question,
                                                      true, "Yes", "No");

            // Update this so it's only asked once if desired...
            _appSettings.Suppress_Quit_Confirmation = ( result != null ) && result.ShouldSuppress;

            // And give the answer...
            return ( result != null )
                   && ( result.ButtonClicked == Epidermis.AlertBoxButton.Default );
        }


        /// <summary>
        /// Objects are built in dependency order: the metadata controller and source interface feed
        /// the cabinet, and the audio chain needs the cabinet. If the Bonjour exception is thrown,
        /// any field not yet assigned stays null.
        /// </summary>
        void ConfigureAudio()
        {
            try
            {
                _metadataProvider = new MetadataController(_eventAggregator, _appSettings);
                _sourceInterface = new SourceInterface(_appSettings, _eventAggregator);
                // Bluetooth state and the stored pair-verify tokens are handed over here at
                // construction; later changes arrive through the handlers below.
                _speakers = new AirTunes.SpeakerCabinet( 160,      // audio buffer size in ms
                                                         _appSettings.OutputDevice,
                                                         _metadataProvider,
                                                         _sourceInterface,
                                                         _appSettings.Speaker_Groups,
                                                         _appSettings.Enable_Bluetooth,
                                                         _appSettings.PairVerifyTokens);

                // Configure special notification...
                _speakers.DidSeeBluetoothSpeaker += OnSawBluetoothSpeaker;

                // And configure bluetooth when the setting updates, as it launches the server, so we'd
                // like to avoid doing that if it's not needed
                _eventAggregator.GetEvent<BluetoothSupportChangedEvent>().Subscribe(x =>
                    {
                        // Reads the current setting rather than the event payload. With Prism's
                        // default ThreadOption.PublisherThread, this runs on the publishing
                        // thread.
                        _speakers.BluetoothEnabled = _appSettings.Enable_Bluetooth;
                    });

                // And save the verify tokens whenever a new speaker is authenticated...
                _speakers.SpeakerAuthenticated += OnSpeakerAuthenticated;

                // Reverse connections and remote control, as configured
                _speakers.ReverseConnectEnabled = _appSettings.Allow_Reverse_Connect;
                // Remote control stays off whenever reverse connections are disallowed, whatever
                // its own setting says.
                _speakers.RemoteControlEnabled = _appSettings.Allow_Remote_Control && _appSettings.Allow_Reverse_Connect;

                _audioChain = new AudioChain(_appSettings, _speakers, _eventAggregator);
            }
            catch( AirTunes.AirTunesBonjourException e )
            {
                Logger.Write("Exception while configuring speaker cabinent {0}", e);

                var title = "Missing Zeroconf";
                var message = "Airfoil was unable to connect to the Zeroconf (Bonjour) service.\r\nPlease start this service manually " +
                              "and then retry Airfoil, or contact support for more information.";
                Epidermis.AlertBox.ShowModal(title, message, Epidermis.AlertBoxType.Critical, false, "OK");

                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Writes the tokens for that speaker identifier into settings and saves them at once,
        /// rather than waiting for quit.
        /// </summary>
        void OnSpeakerAuthenticated(object sender, AirTunes.SpeakerAuthenticatedEventArgs e)
        {
            // Inform the settings file, as in practice the cabinet doesn't save them for us.
            _appSettings.PairVerifyTokens[e.Identifier] = e.Tokens;
            _appSettings.Save();
        }


        // Spotted a bluetooth speaker
        void OnSawBluetoothSpeaker(object sender, EventArgs e)
        {
            // Only ask once...
            if( _appSettings.Enable_Bluetooth ||
                _appSettings.Suppress_Bluetooth_Question )
            {
                return;
            }

            // Always interact with user on UI thread
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Dispatcher.Invoke is synchronous, so the thread raising DidSeeBluetoothSpeaker
                // waits here until the user answers.
                var title = "Bluetooth Speaker Detected";
                var message = "A Bluetooth audio device has been detected. Would you like to enable experimental Bluetooth support?";
                var result = Epidermis.AlertBox.ShowModal(title, message,
                                                          Epidermis.AlertBoxType.Question,
                                                          true, "Yes", "No");
                // Stored whatever the answer, so a ticked box with No also ends future offers,
                // because the check above then returns early.
                _appSettings.Suppress_Bluetooth_Question = result.ShouldSuppress;

                if( result.ButtonClicked == Epidermis.AlertBoxButton.Default )
                {
                    // When Settings raises PropertyChanged for this, OnSetingsChanged passes the
                    // value on to _speakers.BluetoothEnabled.
                    _appSettings.Enable_Bluetooth = true;
                }
            }));
        }


        /// <summary>
        /// The handlers read _devnewsController and _updateController only when they run. Both stay
        /// null until ConfigureUpdaters, the last startup step, so these events must not be
        /// published earlier. QuitApplicationEvent closes the main window rather than shutting down
        /// directly, so a tray quit goes through the same confirmation and position save as closing
        /// the window.
        /// </summary>
        void ConfigureApplicationEvents()
        {
            // Setup events...
            _eventAggregator = new EventAggregator();

            // Hook up updates to check for latest devnews items
            _eventAggregator.GetEvent<CheckDevNewsEvent>()
                            .Subscribe(x =>
                                {
                                    _devnewsController.GetDevNews(true);
                                });

            // Check for updates...
            _eventAggregator.GetEvent<CheckForUpdatesEvent>()
                            .Subscribe(x =>
                                {
                                    _updateController.CheckForLatest(x);
                                });

            // And let the user go directly to the home page...
            _eventAggregator.GetEvent<OpenRAHomePageEvent>()
                            .Subscribe(x =>
                                {
                                    SupportSystem.OpenHomePage();
                                });

            _eventAggregator.GetEvent<PurchaseAirfoilEvent>()
                            .Subscribe(x =>
                                {
                                	SupportSystem.OpenStorePage( Product.Airfoil_Windows );
                                });

            // And from the Notification Icon, we want to quit upon request
            _eventAggregator.GetEvent<QuitApplicationEvent>()
                            .Subscribe((b) =>
                                        {
                                            // Just call the other close method...
                                            Application.Current.MainWindow.Close();
                                        });
        }

        // Configure the program that checks for new versions...
        void ConfigureUpdaters()
        {
            // Both controllers share this identifier. The news controller is given the update
            // controller, so it must be created second.
            _updateController = new UpdateController("com.symeza.AirfoilWindows", true, _appSettings);
            _devnewsController = new DevNewsController("com.symeza.AirfoilWindows", _updateController, _appSettings);
        }

        /// <summary>
        /// The icon is the TaskbarIcon declared in the App.xaml resources, and this key must match
        /// its x:Key.
        /// </summary>
        void ConfigureNotificationIcon(Settings appSettings, IEventAggregator eventAggregator, AirTunes.SpeakerCabinet speakers)
        {
            // Pull the icon out of the xaml...
            _notifyIcon = (TaskbarIcon)this.FindResource("AFWNotificationIcon");

            // Configure things like the context menu...
            var vm = new NotificationIconViewModel(appSettings, eventAggregator, speakers, ShowNotificationIconMessage);
            _notifyIcon.DataContext = vm;
        }

        /// <summary>
        /// Handed to the icon view model as its way to show balloon tips.
        /// </summary>
        void ShowNotificationIconMessage(string title, string message, Hardcodet.Wpf.TaskbarNotification.BalloonIcon icon)
        {
            _notifyIcon.ShowBalloonTip( title, message, icon );
        }


        /// <summary>
        /// The service name must be exactly "Bonjour Service". Cancel, or any exception (including
        /// one from Start), ends in Shutdown and returns false.
        /// </summary>
        bool CheckBonjourConfiguration()
        {
            try
            {
                // Test that we can start the Bonjour service, so if
                // it's not running or is disabled, we can enable it
                var bonjour = new WindowsService("Bonjour Service");
                if( bonjour.IsServiceStarted() == false )
                {
                    var title = "Zeroconf Could Not Be Found";
                    var message = "The Zeroconf (Bonjour) service does not appear to be running properly. " +
                                  "Airfoil requires this to find and connect to remote speakers.\r\n\r\n" +
                                  @"Click ""OK"" to have Airfoil automatically re-activate Zeroconf so " +
                                  "it can find remote outputs.";

                    var result = Epidermis.AlertBox.ShowModal(title, message, Epidermis.AlertBoxType.Critical,
                                                               false, "OK", "Cancel");

                    // Reactivate Zeroconf, or bail...
                    if( result.ButtonClicked == Epidermis.AlertBoxButton.Default )
                    {
                        bonjour.Start();
                    }
                    else
                    {
                        // User said they don't want to enable, so just quit...
                        Application.Current.Shutdown();
                        return false;
                    }
                }
            }
            catch( Exception e )
            {
                Logger.Write("Exception while starting bonjour service {0}", e);

                var title = "Unable to start Zeroconf";
                var message = "Airfoil was unable to start the Zeroconf (Bonjour) service.\r\nPlease start this service manually " +
                              "and then retry Airfoil, or contact support for more information.";

                Epidermis.AlertBox.ShowModal(title, message, Epidermis.AlertBoxType.Critical, false, "OK");
                Application.Current.Shutdown();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same flow as CheckBonjourConfiguration, for Winmgmt, the WMI service name.
        /// </summary>
        bool CheckWMIConfiguration()
        {
            try
            {
                // Test that we can start the WMI service, so if
                // it's not running or is disabled, we can enable it
                var wmi = new WindowsService("Winmgmt");
                if( wmi.IsServiceStarted() == false )
                {
                    var title = "WMI Service Could Not Be Found";
                    var message = "The Windows Management Instrumentation (WMI) is required by Airfoil, but " +
                                  "it does not appear to be running properly.\r\n\r\n" +
                                  @"Click ""OK"" to have Airfoil automatically re-activate the WMI service.";

                    var result = Epidermis.AlertBox.ShowModal(title, message, Epidermis.AlertBoxType.Critical,
                                                               false, "OK", "Cancel");

                    // Reactivate WMI, or bail...
                    if( result.ButtonClicked == Epidermis.AlertBoxButton.Default )
                    {
                        wmi.Start();
                    }
                    else
                    {
                        // User said they don't want to enable, so just quit...
                        Application.Current.Shutdown();
                        return false;
                    }
                }
            }
            catch( Exception e )
            {
                Logger.Write("Exception while starting WMI service {0}", e);

                var title = "Unable to start WMI";
                var message = "Airfoil was unable to start the Windows Managment Instrumentation (WMI) service.\r\n" +
                              "Please start this service manually and then retry Airfoil, or contact support for more information.";

                Epidermis.AlertBox.ShowModal(title, message, Epidermis.AlertBoxType.Critical, false, "OK");
                Application.Current.Shutdown();
                return false;
            }
            return true;
        }


        // Registration...
        void ConfigureSignalAnalyzers()
        {
            var analyzer = new RASN2RegistrationAnalyzer("ICED", "REGISTRATION_ANALYZER_KEY", 
                                                         "3", __banList_rasn_HLFZ.skipList);

            // Reads the registration key and name from settings, so this must run after they load.
            DefaultsManager.SharedManager.Key = _appSettings.Registration_Key;
            DefaultsManager.SharedManager.Message = _appSettings.Registration_Name;
            DefaultsManager.SharedManager.Analyzers = new BaseRegistrationAnalyzer[]
                                                        {
                                                            analyzer
                                                        };
        }


        // I don't want to have to pop *every* logging type, so
        // I'm just baking in the *defaults* these will start in.
        void ConfigureLogging()
        {
            // Writing each value back makes sure all five keys exist, so the debug window and the
            // lookups below find every one. A missing key takes whatever GetValueOrDefault
            // returns.
            _appSettings.Log_Settings["Airfoil"] = _appSettings.Log_Settings.GetValueOrDefault("Airfoil");
            _appSettings.Log_Settings["AirPlay"] = _appSettings.Log_Settings.GetValueOrDefault("AirPlay");
            _appSettings.Log_Settings["Hijacker"] = _appSettings.Log_Settings.GetValueOrDefault("Hijacker");
            _appSettings.Log_Settings["Audio Engine"] = _appSettings.Log_Settings.GetValueOrDefault("Audio Engine");
            _appSettings.Log_Settings["Remote Control"] = _appSettings.Log_Settings.GetValueOrDefault("Remote Control");

            // When the shift button is held down when launching Airfoil, a settings window
            // appears allowing the user to manage some debugging settings
            if( Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) )
            {
                // Keys are spelled exactly as the Settings properties of the same name; values are
                // the labels shown.
                var debugItems = new Dictionary<string,string>()
                {
                    { "Obscure_Code_In_License_Window", "Obscure code in license window" },
                    { "Enable_Track_Metadata", "Enable track metadata" },
                    { "Suppress_Quit_Confirmation", "Suppress confirmation to quit while streaming" },
                    { "Suppress_Bluetooth_Question", "Suppress offer for experimental Bluetooth mode" }
                };

                var window = new Epidermis.DebugSettings(_appSettings, debugItems, "Airfoil");
                window.Topmost = true;
                // ShowDialog blocks until the window is closed, so choices made there apply to the
                // configuration just below. Topmost keeps it above other windows, since the main
                // window isn't shown yet.
                window.ShowDialog();
            }

            // Configure the logging as requested -- these are the subsystems by which logging would occur
            var log_ex = new List<string>();
            if( _appSettings.Log_Settings["AirPlay"] == false )
            {
                log_ex.Add("SymeZa.AirTunes");
            }
            if( _appSettings.Log_Settings["Remote Control"] == false )
            {
                log_ex.Add("SymeZa.SlipstreamRemote");
            }
            // Replaces any earlier exclusion list. Only AirPlay and Remote Control can be excluded
            // here.
            Logger.Exclusions = log_ex;

            // Turn the master switch on?
            if( _appSettings.Log_Settings["Airfoil"] == true )
            {
                Logger.Activate();
            }

            // The audio engine knows how to run optimized if desired...
            Logger.AudioEngineLoggingEnabled = _appSettings.Log_Settings["Audio Engine"];

            // This allows the user configuration to not hang around after a launch,
            // as the user may not realize the check box is set.
            if( _appSettings.Remember_Log_Settings == false )
            {
                // Cleared only after the values above were applied, so this launch still uses
                // them. On the next launch the writes at the top of this method recreate the keys.
                _appSettings.Log_Settings.Clear();
                _appSettings.Save();
            }

            // Initial log lines.
            Logger.Write("Airfoil for Windows {0}", ProductVersion());
            Logger.Write(LocalSystem.OSVersionString());
            Logger.Write(LocalSystem.FrameworkVersion());
        }

        string ProductVersion()
        {
            // Read at runtime, as a debug indicator of what version was actually built
            var attribs = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
            // Null when the entry assembly has no informational version attribute.
            if (attribs == null || attribs.Length == 0) return null;
            return ((System.Reflection.AssemblyInformationalVersionAttribute)attribs[0]).InformationalVersion;
        }
    }
}
