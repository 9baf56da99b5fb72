using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SymeZa.AirTunes;
using SymeZa.Epidermis;
using Microsoft.Practices.Prism.PubSubEvents;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows;


namespace SymeZa.Airfoil {
  /// <summary>
  /// Backs the tray icon's menu. Each command either acts on the speaker cabinet, flips a setting,
  /// or publishes an event for another part of the app to handle.
  /// </summary>
  class NotificationIconViewModel : INotifyPropertyChanged {
    IEventAggregator                                      _eventAggregator;
    SpeakerCabinet                                      _speakers;
    bool											                          _hasShownMinimizeBubble;
    bool                                                  _showIcon;
    bool                                                  _isVolumeMuted;
    Action<string, string, BalloonIcon> _showBalloonCallback;
    public Settings                                     AppSettings {get; private set;}
    public DelegateCommand                              ShowMainWindowCommand {get; private set;}
	  public DelegateCommand                              MuteVolumeCommand {get; private set;}
    public DelegateCommand                              DisconnectAllSpeakersCommand {get; private set;}
    public DelegateCommand                              RaiseVolumeCommand {get; private set;}
    public DelegateCommand                              LowerVolumeCommand {get; private set;}
    public DelegateCommand                              LinkVolumeCommand {get; private set;}
    public DelegateCommand                              ShowPreferencesWindowCommand {get; private set;}
    public DelegateCommand                              QuitApplicationCommand {get; private set;}

    public bool ShowIconInSystemTray {
      get {
        return _showIcon;
      }
      set {
        _showIcon = value;
        NotifyPropertyChanged("ShowIconInSystemTray");
      }
    }

    public bool IsVolumeMuted {
		  get {
			  return _isVolumeMuted;
		  }
		  private set {
			  _isVolumeMuted = value;
			  NotifyPropertyChanged("IsVolumeMuted");
		  }
	  }


    public NotificationIconViewModel (Settings appSettings, IEventAggregator eventAggregator, SpeakerCabinet speakers, Action<string, string, BalloonIcon> balloonCallback) {
      _speakers = speakers;
      _showBalloonCallback = balloonCallback;

      _eventAggregator = eventAggregator;
      // ThreadOption.UIThread runs the handler on the UI thread, because the handler may show a
      // tray balloon.
      _eventAggregator.GetEvent <MainWindowMinimizedEvent>().Subscribe(MainWindowMinimized, ThreadOption.UIThread);

      AppSettings = appSettings;
      AppSettings.PropertyChanged += OnSettingsChanged;

      // Seeded from settings once here. OnSettingsChanged keeps it in step afterwards.
      ShowIconInSystemTray = AppSettings.Interface_Systray_Show;

      MuteVolumeCommand = new DelegateCommand(MuteVolumeCommandExecuted);
      DisconnectAllSpeakersCommand = new DelegateCommand((x) => {
        _speakers.DisconnectAll();
      });

      RaiseVolumeCommand = new DelegateCommand((x) => {
        _speakers.RaiseVolume();
      });
      LowerVolumeCommand = new DelegateCommand((x) => {
        _speakers.LowerVolume();
      });

      LinkVolumeCommand = new DelegateCommand((x) => {
        // Flips the shared setting rather than local state, so every view listening for
        // Audio_LinkVolume (such as SpeakerControl) follows.
        AppSettings.Audio_LinkVolume = !AppSettings.Audio_LinkVolume;
      });

      ShowPreferencesWindowCommand = new DelegateCommand((x) => {
        _eventAggregator.GetEvent<ShowPreferencesEvent>().Publish(null);
      });
      ShowMainWindowCommand = new DelegateCommand(ShowMainWindowCommandExecuted);
      QuitApplicationCommand = new DelegateCommand((x) => {
        _eventAggregator.GetEvent<QuitApplicationEvent>().Publish(null);
      });
    }

    /// <summary>
    /// Mute state is held only in this view model. It is flipped first, and the new value is then
    /// published, so subscribers always receive the state after the toggle.
    /// </summary>
    private void MuteVolumeCommandExecuted (object context) {
      IsVolumeMuted = !IsVolumeMuted;
      _eventAggregator.GetEvent<MuteChangedEvent>().Publish(IsVolumeMuted);
    }

    void OnSettingsChanged(object sender, PropertyChangedEventArgs e) {
      if (e.PropertyName == "Interface_Systray_Show") {
        ShowIconInSystemTray = AppSettings.Interface_Systray_Show;
      }
    }

    private void ShowMainWindowCommandExecuted (object context) {
      _eventAggregator.GetEvent<ShowMainWindowEvent>().Publish(null);
    }

    void MainWindowMinimized (WindowState state) {
      // The bubble is shown at most once per instance, and only when minimizing to the tray is
      // enabled.
      if (!AppSettings.Interface_Systray_Minimize || _hasShownMinimizeBubble) {
        return;
      }
      // With no callback the notice is skipped, but the next line still marks it as shown.
      _showBalloonCallback?.Invoke("Airfoil is still running.", "Double-click this icon to show Airfoil.", BalloonIcon.Info);
      _hasShownMinimizeBubble = true;
    }


    public event PropertyChangedEventHandler PropertyChanged;
    public void NotifyPropertyChanged ([CallerMemberName] string propertyName = null) {
      if (PropertyChanged != null) {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
