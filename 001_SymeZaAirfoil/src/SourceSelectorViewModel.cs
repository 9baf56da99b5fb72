/*
 * Drives the audio source picker. Each time ShowSourcesCommand opens the menu, AvailableSources is
 * cleared and refilled with MenuItems: a picker row, recent and running applications and capture
 * devices (each depending on settings), and system audio. Every row is wired to
 * SelectSourceCommand with its source as the parameter. Every selection passes through the
 * SelectedSource setter, which moves scripting from the old source to the new one, records the new
 * one as recent and publishes AudioSourceChangedEvent. The view model also subscribes to that
 * event, so other publishers can change its selection, and an equality check keeps its own
 * publications from looping back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Practices.Prism.PubSubEvents;
using NAudio.CoreAudioApi;
using SymeZa;
using SymeZa.Hijacker;

namespace SymeZa.Airfoil
{
    class SourceSelectorViewModel : INotifyPropertyChanged
    {

        Settings _appSettings = null;

        AudioSource _selectedSource = null;
        Action _showSourcesCallback = null;
        Action _hideSourcesCallback = null;
        Func<String> _getOtherSourceCallback = null;
        /// <summary>
        /// Records whether the menu is open, which makes ShowSourcesCommand a toggle. The command
        /// writes the field directly, bypassing the notifying setter.
        /// </summary>
        bool _wasOpen = false;
        RecentSourceController _recentSourcesController = null;
        IEventAggregator _eventAggregator;

        public bool WasOpen
        {
            get { return _wasOpen; }
            set
            {
                _wasOpen = value;
                NotifyPropertyChanged();
            }
        }

        public AudioSource SelectedSource
        {
            get { return _selectedSource; }
            set
            {
                // The old source's scripting is turned off before the new source's is turned on.
                if(_selectedSource != null)
                {
                    _selectedSource.DeactivateScripting();
                }

                _selectedSource = value;

                if(_selectedSource != null)
                {
                    _selectedSource.ActivateScripting();
                    // Only non-null sources are recorded as recent. Null clears the selection but
                    // is still published below.
                    _recentSourcesController.AddRecentAudioSource(value);
                }

                NotifyPropertyChanged();
                NotifyPropertyChanged("SourceIcon");
                NotifyPropertyChanged("SourceName");
                // With Prism's default subscription the handler runs inside Publish, so
                // OnAudioSourceChanged is reached at once and its equality check ends the round
                // trip.
                _eventAggregator.GetEvent<AudioSourceChangedEvent>().Publish(_selectedSource);
            }
        }

        public System.Windows.Media.ImageSource SourceIcon
        {
            get
            {
                if(SelectedSource == null)
                {
                    return null;
                }
                // A failing conversion is swallowed and gives no icon instead of an exception in
                // the binding.
                try
                {
                    return Epidermis.ImageConverter.ImageFromBitmap(SelectedSource.SourceImage);
                }
                catch
                {
                    // Not sure why some icons are crashing w/ hex conversion
                    return null;
                }
            }
        }

        public String SourceName
        {
            get
            {
                if (SelectedSource == null)
                {
                    return "<Select a Source>";
                }

                return SelectedSource.FriendlyName;
            }
        }

        public ObservableCollection<System.Windows.FrameworkElement> AvailableSources { get; private set; }

        public Epidermis.DelegateCommand ShowSourcesCommand { get; private set; }

        public Epidermis.DelegateCommand SelectSourceCommand { get; private set; }

        internal SourceSelectorViewModel(Settings settings, Action showSourcesCallback, Action hideSourcesCallback, Func<String> getOtherSourceCallback, IEventAggregator eventAggregator)
        {
            _appSettings = settings;
            _showSourcesCallback = showSourcesCallback;
            _hideSourcesCallback = hideSourcesCallback;
            _getOtherSourceCallback = getOtherSourceCallback;
            _eventAggregator = eventAggregator;
            // The subscription is made before the default source is set, so that first publication
            // also reaches OnAudioSourceChanged, where the equality check ignores it.
            _eventAggregator.GetEvent<AudioSourceChangedEvent>().Subscribe(OnAudioSourceChanged);

            // This must exist before the default selection below, because the setter records every
            // non-null source through it.
            _recentSourcesController = new RecentSourceController(_appSettings);

            ShowSourcesCommand = new Epidermis.DelegateCommand(ExecuteShowSourcesCommand);
            AvailableSources = new ObservableCollection<System.Windows.FrameworkElement>();
            SelectSourceCommand = new Epidermis.DelegateCommand(ExecuteSelectSourceCommand);
            // Set the default source
            SelectedSource = _recentSourcesController.LastAudioSource();
        }

        void OnAudioSourceChanged(AudioSource theSource)
        {
            // Events that carry the source already selected, including this object's own
            // publications, are dropped.
            if(SelectedSource == theSource)
            {
                // Ignore events from ourselves
                return;
            }

            SelectedSource = theSource;
        }

        void ExecuteSelectSourceCommand(object parameter)
        {
            // A null parameter comes from the Select Application row. The callback returns a path,
            // or null when nothing was picked, which leaves the selection unchanged.
            if(parameter == null)
            {
                // Select "Other" option
                if(_getOtherSourceCallback != null)
                {
                    try
                    {
                        String path = _getOtherSourceCallback();
                        if(path != null)
                        {
                            SelectedSource = new ApplicationAudioSource(path);
                        }
                    }
                    catch(Exception e)
                    {
                        // Errors from the callback or from creating the source are logged, and the
                        // current selection is kept.
                        Logger.Write("Exception getting other source: {0}", e);
                    }
                }
            }
            else
            {
                // A parameter that is not an AudioSource becomes null and clears the selection.
                AudioSource targetSource = parameter as AudioSource;
                SelectedSource = targetSource;
            }
            // The menu is hidden after every branch. hideSourcesCallback must be non-null, because
            // this method and ExecuteShowSourcesCommand both call it without a check.
            _hideSourcesCallback();
        }

        void ExecuteShowSourcesCommand(object context)
        {
            // A second invocation while the menu is open hides it instead of rebuilding it.
            if (_wasOpen)
            {
                _hideSourcesCallback();
                _wasOpen = false;
                return;
            }

            // The list is rebuilt on every opening, so running applications and devices are read
            // at that moment. System audio is always added, while the other groups follow the
            // settings flags.
            _wasOpen = true;

            // Clear out the current list
            AvailableSources.Clear();

            // Applications
            if (_appSettings.Interface_Show_Applications)
            {
                PopulateApplications();
            }

            // Audio Devices
            if (_appSettings.Interface_Show_AudioDevices)
            {
                PopulateDevices();
            }

            // System Audio
            PopulateSystemAudio();

            if (_showSourcesCallback != null)
            {
                _showSourcesCallback();
            }
        }

        void PopulateApplications()
        {
            MenuItem selectSourceItem = new MenuItem();
            selectSourceItem.Header = "Select Application...";
            selectSourceItem.Tag = null;
            selectSourceItem.Command = this.SelectSourceCommand;
            selectSourceItem.CommandParameter = null;
            AvailableSources.Add(selectSourceItem);

            AvailableSources.Add(new Separator());

            // Recent sources are listed first, and any running application whose LongName matches
            // a row already listed is skipped. An application shown under Recent Sources therefore
            // appears only once.
            IList<AudioSource> recentSources = _recentSourcesController.GetRecentSources();
            if(recentSources.Count > 0)
            {
                AddSourceHeader("Recent Sources");
                foreach(AudioSource theSource in recentSources)
                {
                    AddSource(theSource);
                }
            }

            // Running sources
            List<ApplicationAudioSource> appSources = ApplicationAudioSource.RunningSources();
            if(appSources.Count > 0)
            {
                if(AvailableSources.Count > 0)
                {
                    AvailableSources.Add(new Separator());
                }

                AddSourceHeader("Running Sources");
                foreach (ApplicationAudioSource theSource in appSources)
                {
                    if(!AlreadyInSourceList(theSource))
                    {
                        AddSource(theSource);
                    }
                }
            }
        }

        void PopulateDevices()
        {
            List<DeviceAudioSource> inputDevices = DeviceAudioSource.AvailableCaptureDevices();
            if(inputDevices.Count == 0)
            {
                return;
            }

            // A separator is added only when something comes before it, so no group starts with
            // one. PopulateSystemAudio uses the same check.
            if (AvailableSources.Count > 0)
            {
                AvailableSources.Add(new Separator());
            }

            // Header
            AddSourceHeader("Audio Devices");

            // Input devices
            foreach (DeviceAudioSource theDevice in inputDevices)
            {
                // Capture devices whose name contains any of the three listed substrings are left
                // out of the menu.
                if (!theDevice.FriendlyName.Contains("VB-Audio Virtual Cable")
                    && !theDevice.FriendlyName.Contains("Primary Sound Capture Driver")
                    && !theDevice.FriendlyName.Contains("System Audio Driver"))
                {
                    AddSource(theDevice);
                }
            }
        }

        void PopulateSystemAudio()
        {
            if (AvailableSources.Count > 0)
            {
                AvailableSources.Add(new Separator());
            }

            AddSourceHeader("System Audio");
            // The cast picks the constructor overload that takes an MMDevice.
            SystemAudioDevice theDevice = new SystemAudioDevice((MMDevice)null);
            AddSource(theDevice);
        }

        /// <summary>
        /// Headers are disabled, so they can't be clicked, and AlreadyInSourceList passes over
        /// them.
        /// </summary>
        void AddSourceHeader(string text)
        {
            MenuItem item = new MenuItem();
            item.Header = text;
            item.IsEnabled = false;
            item.FontWeight = System.Windows.FontWeights.Bold;
            AvailableSources.Add(item);
        }

        void AddSource(AudioSource source)
        {
            if(source == null)
            {
                return;
            }

            // Tag keeps the source for duplicate checks, and CommandParameter hands it to
            // SelectSourceCommand on click.
            MenuItem currentItem = new MenuItem();
            Image icon = new Image();
            icon.Source = Epidermis.ImageConverter.ImageFromIcon(source.SourceIcon);
            currentItem.Icon = icon;
            currentItem.Header = source.FriendlyName;
            currentItem.Tag = source;
            currentItem.ToolTip = source.LongName;
            currentItem.Command = this.SelectSourceCommand;
            currentItem.CommandParameter = source;
            AvailableSources.Add(currentItem);
        }

        bool AlreadyInSourceList(ApplicationAudioSource source)
        {
            foreach(System.Windows.FrameworkElement theElement in AvailableSources)
            {
                MenuItem currentItem = theElement as MenuItem;
                // Only enabled rows tagged with an application source are compared, and only by
                // LongName. Two different objects for the same application therefore count as one.
                if(currentItem != null && currentItem.IsEnabled && currentItem.Tag is ApplicationAudioSource)
                {
                    // Already added
                    var foundSource = currentItem.Tag as ApplicationAudioSource;
                    if(source.LongName == foundSource.LongName)
                    {
                        // Do not add duplicates
                        return true;
                    }
                }
            }

            return false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
