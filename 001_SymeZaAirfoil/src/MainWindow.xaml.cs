using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SymeZa.Epidermis;
using System.Windows.Interop; // WindowInteropHelper

using System.Drawing; // Rectangle

using System.Windows.Forms; // Screen -- this is intentional as WPF doesn't expose it -- it has to be
// assigned to the proper assembly as well, per Microsoft. It's used for getting monitor information.

using Microsoft.Practices.Prism.PubSubEvents;
using Hardcodet.Wpf.TaskbarNotification;

namespace SymeZa.Airfoil
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Set in Initialize, not the constructor. OnLoaded and OnStateChanged use them, so
        /// Initialize must run before the window is shown.
        /// </summary>
        Settings _appSettings;
        IEventAggregator _eventAggregator;
        TaskbarIcon _taskbarIcon;
        List<KeyBinding> _transmitBindings;

        public MainWindow()
        {
            InitializeComponent();
        }

        internal void Initialize(AirTunes.SpeakerCabinet speakers, IMeterDataProvider meterProvider,
                                 IEventAggregator eventAggregator, Settings appSettings,
                                 TaskbarIcon notificationIcon)
        {
            _appSettings = appSettings;
            _taskbarIcon = notificationIcon;

            // Setup some events...
            _eventAggregator = eventAggregator;
            // ThreadOption.UIThread lets the handler touch fxButton even when the event is
            // published from another thread.
            _eventAggregator.GetEvent<EffectsChangedEvent>().Subscribe(OnEffectsStatusChanged, ThreadOption.UIThread);

            // Transmit bindings
            _transmitBindings = new List<KeyBinding>();

            // And a few controls don't have actual view models, in this case the speaker controls,
            // which handle interaction with the speaker objects...
            var speakerModel = new SpeakerListViewModel(speakers, _appSettings,
                                                        _eventAggregator,
                                                        PromptForSpeakerPassword,
                                                        DisplaySpeakerError);
            speakerList.DataContext = speakerModel;

            sourceSelector.Initialize(_appSettings, eventAggregator);
            vuMeter.DataProvider = meterProvider;
			
			// Update our interface to represent effects status...
			MainWindowViewModel vm = (MainWindowViewModel)this.DataContext;
			// The event only reports later changes, so the current state is applied once here.
			// DataContext must already be a MainWindowViewModel, or this cast throws.
			OnEffectsStatusChanged(vm.EffectsAreActive);
        }

		/// <summary>
		/// FindResource throws if any of these keys is missing. The hover and disabled states reuse
		/// the normal image.
		/// </summary>
		void OnEffectsStatusChanged(bool effectsActive)
		{
            // Update the FX button image based on whether there are active FX
			if( effectsActive )
			{
                fxButton.SetValue( ImageButtonExtensions.NormalImageSourceProperty, this.FindResource("ImgFxButtonOn") );
                fxButton.SetValue( ImageButtonExtensions.PressedImageSourceProperty, this.FindResource("ImgFxButtonOnPressed") );
                fxButton.SetValue( ImageButtonExtensions.HoverImageSourceProperty, this.FindResource("ImgFxButtonOn") );
                fxButton.SetValue( ImageButtonExtensions.DisabledImageSourceProperty, this.FindResource("ImgFxButtonOn") );
			}
			else
			{
                fxButton.SetValue( ImageButtonExtensions.NormalImageSourceProperty, this.FindResource("ImgFxButtonOff") );
                fxButton.SetValue( ImageButtonExtensions.PressedImageSourceProperty, this.FindResource("ImgFxButtonOffPressed") );
                fxButton.SetValue( ImageButtonExtensions.HoverImageSourceProperty, this.FindResource("ImgFxButtonOff") );
                fxButton.SetValue( ImageButtonExtensions.DisabledImageSourceProperty, this.FindResource("ImgFxButtonOff") );
			}
		}

        /// <summary>
        /// Invoke is synchronous, so the calling thread waits until the alert is dismissed.
        /// </summary>
        void DisplaySpeakerError(string errorMessage)
        {
            // Always interact with user on UI thread
            this.Dispatcher.Invoke(new Action(() =>
            {
                var title = "Error Connecting to Speaker";
                AlertBox.ShowModal(title, errorMessage, AlertBoxType.Critical,
                                   false, "OK");
            }));
        }

        string PromptForSpeakerPassword(string speakerName)
        {
            // Set inside the dispatched call. Invoke returns only after that call has run, so the
            // value is final when returned. Null means Cancel.
            string password = null;

            // Always interact with user on UI thread
            this.Dispatcher.Invoke(new Action(() =>
            {
                var title = "Password Needed";
                var message = string.Format("{0} requires a password:", speakerName);
                var result = AlertBox.ShowModalPrompt(title, message, AlertBoxType.Question, false,
                                                      "OK", "Cancel");

                if( result.ButtonClicked == AlertBoxButton.Default )
                    password = result.PromptText;
                else
                    password = null;
            }));

            return password;
        }

        // Transmit bindings
        public void AddTransmitBinding(KeyBinding k)
        {
            // Tracked separately so ClearTransmitBindings removes only these and leaves any other
            // InputBindings in place.
            _transmitBindings.Add(k);
            InputBindings.Add(k);
        }

        public void ClearTransmitBindings()
        {
            foreach( var k in _transmitBindings )
            {
                InputBindings.Remove(k);
            }
            _transmitBindings.Clear();
        }


        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Checks the position the window starts with. The saved position below is applied
            // afterwards and is tested only against the primary screen.
            var window_bounds = new System.Drawing.Rectangle( (int)this.Left, (int)this.Top, (int)this.Width, (int)this.Height );

            // Must be on a visible monitor...
            if( IsVisibleOnAnyScreen(window_bounds) == false )
                CenterWindowOnScreen();

            // Are there saved positions?
            if( (this._appSettings.Main_Position_Top > -1000) &&
                (this._appSettings.Main_Position_Left > -1000) )
            {
                // Set up the window position...
                this.Left = this._appSettings.Main_Position_Left;
                this.Top = this._appSettings.Main_Position_Top;

                // The window should always stay on the primary monitor, as it's the
                // one with the ability to quit and traditional starting point.
                var screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
                // A Left or Top below zero, or beyond the primary width or height, re-centers. With
                // a 1920x1080 primary, a saved Left of 2000 re-centers, and so does a Left of -500.
                var screenHeight = System.Windows.SystemParameters.PrimaryScreenHeight;

                // If we're outside of the display region on the main monitor... pop back to default
                if( (screenWidth < this.Left) ||
                    (screenHeight < this.Top) ||
                    (this.Left < 0) ||
                    (this.Top < 0) )
                    CenterWindowOnScreen();
            }
        }

        /// <summary>
        /// DragMove needs the left button held down, which this event guarantees.
        /// </summary>
        void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Allow dragging around the UI
            this.DragMove();
        }

        void CenterWindowOnScreen()
        {
            // Fit to primary screen.
            var primaryScreenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
            var primaryScreenHeight = System.Windows.SystemParameters.PrimaryScreenHeight;

            // The window isn't being set all that wide, apparently. This function doesn't
            // get the final width of the window, as we're saving the minimized width throughout.
            var windowWidth = this.Width;
            var windowHeight = this.Height;

            // With a 1920x1080 primary screen and a 400x300 window: Left = 960 - 200 = 760, Top =
            // 540 - 150 = 390.
            this.Left = (primaryScreenWidth / 2) - (windowWidth / 2);
            this.Top = (primaryScreenHeight / 2) - (windowHeight / 2);
        }

        bool IsVisibleOnAnyScreen(System.Drawing.Rectangle rect)
        {
            // Ensure the app window is always visible...
            foreach( Screen screen in System.Windows.Forms.Screen.AllScreens )
            {
                // WorkingArea excludes the taskbar. Any overlap, even one pixel, counts as
                // visible.
                if( screen.WorkingArea.IntersectsWith(rect) )
                    return true;
            }

            return false;
        }

        // Minimize Button
        void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            // Get small...
            this.WindowState = System.Windows.WindowState.Minimized;
        }


        // Capture the state
        void OnStateChanged(object sender, EventArgs e)
        {
            // publish the event...
            _eventAggregator.GetEvent<MainWindowMinimizedEvent>().Publish(this.WindowState);
        }
    }
}
