/*
 * Sets up the main window in two stages. The constructor only loads the XAML, and logs instead of
 * throwing if that fails. Initialize must then be called with the shared settings, provider
 * manager, event aggregator and audio controller. It creates the view model, hands these objects
 * to the four child controls, and keeps Topmost in step with the AlwaysOnTop setting through
 * PropertyChanged. Minimizing hides the window from the taskbar and publishes
 * MainWindowMinimizedEvent, and the close button minimizes rather than closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using SymeZa.Neurotransmitter;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SymeZa.AirfoilSpeakers {
    public partial class MainWindow : Window {
        private Settings _appSettings;
        
        private bool _isReceivingAudio = false;
        private IEventAggregator _eventAggregator;
        
        public MainWindow (){
            try {
                InitializeComponent();
            } catch (Exception e) {
                Logger.Write ("Exception on startup: {0}", e);
            }
        }
        
        internal void Initialize(Settings appSettings, AudioProviderManager providerManager, IEventAggregator eventAggregator, AudioController audioController)
        {
            // create the viewmodel
            MainWindowViewModel viewModel = new MainWindowViewModel(eventAggregator, providerManager);
            
            DataContext = viewModel;
            
            _eventAggregator = eventAggregator;
            _appSettings = appSettings;
            
            // The subscription stays for the window's lifetime and mirrors later changes to
            // AlwaysOnTop.
            _appSettings.PropertyChanged += Default_PropertyChanged;
            
            providerLink.Initialize(providerManager, eventAggregator, appSettings);
            sourceControls.Initialize(eventAggregator);
            audioControls.Initialize(audioController);
            remoteSpeakers.Initialize(eventAggregator, appSettings);
            
            this.Topmost = appSettings.AlwaysOnTop;
        }
        
        private void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName.Equals("AlwaysOnTop"))
            {
                this.Topmost = _appSettings.AlwaysOnTop;
            }
        }

        
        /// <summary>
        /// This relies on Initialize having set _eventAggregator. The event is published with a
        /// null payload.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if(this.WindowState == WindowState.Minimized)
            {
                ShowInTaskbar = false;
                
                _eventAggregator.GetEvent<MainWindowMinimizedEvent>().Publish(null);
            }
            // Unminimize
            else
            {
                ShowInTaskbar = true;
            }
        }
		
		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.DragMove();
		}

		private void btnClose_Click (object sender, RoutedEventArgs e) 
		{
			this.WindowState = WindowState.Minimized;
		}
               
        /// <summary>
        /// The close button can take keyboard focus only while the window is active.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            this.btnClose.Focusable = true;
        }
        
        private void Window_Deactivated(object sender, EventArgs e)
        {
            this.btnClose.Focusable = false;
        }
		
		/// <summary>
		/// This saves the current position so the next startup can restore it.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// save window position
			_appSettings.Main_Position_Left = this.Left;
			_appSettings.Main_Position_Top = this.Top;
			_appSettings.Save();
		}
    }
}
