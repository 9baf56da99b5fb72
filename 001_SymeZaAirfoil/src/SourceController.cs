/*
 * Tracks which audio source is selected (a running application, a capture device or the system
 * audio device), remembers recent choices in the settings object, and starts or stops interception
 * on it. Selections from the selector control or from SetAudioSource go through ChangeSource.
 * ChangeSource records the choice as recent, swaps the current source and restarts interception if
 * it was active. StartInterceptingAudio handles each attempt's result with modal dialogs on the
 * selector's dispatcher, and the CurrentState setter hooks or unhooks the source's events so audio
 * and stop notices are passed on. The remaining overrides answer speaker metadata queries from the
 * current source, such as titles, icons, source lists and remote commands, gated by the
 * track-metadata setting.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using SymeZa.Hijacker;
using Microsoft.DirectX.DirectSound;
using System.Windows.Interop;
using System.Windows;
using System.IO;
using Hardcodet.Wpf.TaskbarNotification;
using SymeZa.Epidermis;

namespace SymeZa.Airfoil
{
    class SourceController : AirTunes.ISpeakerMetadataProvider
    {

        /// <summary>
        /// Its signature matches StartInterceptingAudio: it takes the interactive flag and returns
        /// whether interception started.
        /// </summary>
        internal delegate bool AsyncStartDelegate(bool isInteractive);

        #region Events

        /// <summary>
        /// Raised with this controller as sender for each audio event the current source reports,
        /// but only while the CurrentState setter has hooked that source.
        /// </summary>
        internal event EventHandler<AudioEventArgs> AudioReceived;
        /// <summary>
        /// Raised after the current source stops on its own and this controller has already run
        /// Stop.
        /// </summary>
        internal event EventHandler SourceStopped;
        /// <summary>
        /// Raised at the end of every ChangeSource, outside the lock, including when the new source
        /// is null.
        /// </summary>
        internal event EventHandler SourceChanged;

        #endregion

        #region Backing
        /// <summary>
        /// Serializes ChangeSource and Stop. ChangeSource calls Stop while holding it, which works
        /// because a C# lock can be re-entered by the thread that holds it.
        /// </summary>
        private object _sourceLock = new object();
        private Settings _appSettings = null;
        private SourceSelector _sourceSelectorButton;
        private AudioSource _currentSource = null;
        private SourceState _currentState = SourceState.Inactive;
        private MainWindow _parentWindow;
        /// <summary>
        /// Kept in a field so the one-shot timer stays referenced until it fires. A
        /// System.Threading.Timer with no live reference can be collected before its callback runs.
        /// </summary>
        private System.Threading.Timer _bubbleTimer = null;
        /// <summary>
        /// Set when GetRecentSources seeds the default list. GetLastSource then refuses to return a
        /// recent entry, so a seeded default is not picked as the starting source. Nothing in this
        /// class clears it.
        /// </summary>
        private bool _didLoadPredifinedRecents = false;
        /// <summary>
        /// Static, so it is cached across all controllers. The getters fill it lazily and
        /// CreateMetadataImages replaces it.
        /// </summary>
        private static System.Drawing.Image _machineImage = null;
        private static System.Drawing.Image _badgedMachineImage = null;
        /// <summary>
        /// Held only while swapping and disposing the cached images, so building new images happens
        /// outside it.
        /// </summary>
        private object _imageUpdateLock = new object();
        #endregion

        #region Initialization

        /// <summary>
        /// Order matters here. The selector's current choice is applied through OnSourceChanged
        /// before the handler is subscribed. Then the source restored from settings overwrites
        /// _currentSource and is pushed back to the selector. Because the first step runs
        /// ChangeSource, a non-null initial selection is already written to the recents settings
        /// when GetLastSource reads them.
        /// </summary>
        internal SourceController(SourceSelector selector, MainWindow parentWindow, Settings appSettings)
        {
            _appSettings = appSettings;
            _parentWindow = parentWindow;

            _currentState = SourceState.Inactive;

            _sourceSelectorButton = selector;
            _sourceSelectorButton.SourcesDelegate = GetRecentSources;
            OnSourceChanged(selector, new SourceSelectionEventArgs(selector.SelectedSource));

            _sourceSelectorButton.SourceChanged += OnSourceChanged;

            _currentSource = GetLastSource();
            _sourceSelectorButton.SelectedSource = _currentSource;
        }
        #endregion

        #region State

        internal SourceState CurrentState
        {
            get
            {
                return _currentState;
            }

            // Only Active and Inactive have side effects here; PendingActive is written straight
            // to the field. Active requires a non-null _currentSource and adds one subscription
            // per assignment, which a later Inactive assignment removes. Both branches refresh the
            // metadata images so remote listeners see the change. Inactive with no source only
            // records the value.
            set
            {
                _currentState = value;
                if (_currentState == SourceState.Active)
                {
                    _currentSource.AudioReceived += OnSourceAudio;
                    _currentSource.SourceStopped += OnSourceStopped;
                    _currentSource.MetadataUpdated += OnSourceMetadataUpdated;
                    OnSourceMetadataUpdated(this, new EventArgs());
                }
                else if (_currentState == SourceState.Inactive && _currentSource != null)
                {
                    _currentSource.AudioReceived -= OnSourceAudio;
                    _currentSource.SourceStopped -= OnSourceStopped;
                    _currentSource.MetadataUpdated -= OnSourceMetadataUpdated;
                    OnSourceMetadataUpdated(this, new EventArgs());
                }
            }
        }

        internal AudioSource CurrentSource
        {
            get
            {
                return _currentSource;
            }
        }

        /// <summary>
        /// True only for the system audio device, not for other capture devices.
        /// </summary>
        internal bool IsSystemAudio
        {
            get
            {
                return _currentSource != null && _currentSource is SystemAudioDevice;
            }
        }
        
        #endregion

        /// <summary>
        /// Shows a tray balloon naming the current source, only when the tray icon exists.
        /// </summary>
        private void ShowWhiteListNotification()
        {
            if (_parentWindow.airfoilNotify != null)
            {
                // After the balloon, a one-shot timer calls CloseBalloonTip ten seconds later on a
                // thread-pool thread. Its period of -1 ms means it does not repeat.
                _parentWindow.airfoilNotify.ShowBalloonTip("Instant On application list updated.",
                    string.Format("{0} has been added to the Instant On application list.", _currentSource.FriendlyName),
                    BalloonIcon.Info);

                // Don't need to keep these notifications up.
                _bubbleTimer = new System.Threading.Timer(_parentWindow.CloseBalloonTip, null, TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(-1));            }
        }

        /// <summary>
        /// Saves the whitelist to the registry and then enables the hijack with the main window's
        /// handle, in that order. A COMException is logged and shown as a warning. Any other
        /// exception goes to the caller.
        /// </summary>
        private void ActivateInstantOn()
        {
            try
            {
                IntPtr hWnd = new WindowInteropHelper(_parentWindow).Handle;
                SymeZa.Neurotransmitter.SystemWhiteList.CurrentWhiteList.SaveWhiteListToRegistry();
                SymeZa.Neurotransmitter.InstantOn.EnableInstantHijack(hWnd);

                if (_parentWindow.airfoilNotify != null)
                {
                    _parentWindow.airfoilNotify.ShowBalloonTip("Instant On activated.",
                        "Instant On has been activated. You may deactivate in Airfoil's preferences.",
                        BalloonIcon.Info);

                    // Don't need to keep these notifications up.
                    _bubbleTimer = new System.Threading.Timer(_parentWindow.CloseBalloonTip, null, TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(-1));
                }
            }
            catch (COMException e)
            {
                Logger.SharedLogger.Write("Exception while activating Instant On: {0}", e);
                SymeZa.Epidermis.AlertBox.ShowDialog("Instant On failed", "Airfoil was unable to enable Instant On. Please contact SymeZa support.",
                    SymeZa.Epidermis.AlertBoxType.Warning, SymeZa.Epidermis.AlertBoxButtons.OK);

            }
        }

        #region Recents

        /// <summary>
        /// Builds ApplicationAudioSource objects from the stored file names, oldest first and
        /// newest last. If the list is missing or empty, it seeds the defaults instead and sets the
        /// seeding flag.
        /// </summary>
        internal List<ApplicationAudioSource> GetRecentSources()
        {
            List<ApplicationAudioSource> returnList = new List<ApplicationAudioSource>();
            // Creates the collection on first use. The change stays in memory until some later
            // Save.
            if (_appSettings.Targets_Applications_Recent == null)
            {
                _appSettings.Targets_Applications_Recent = new StringCollection();
            }

            if (_appSettings.Targets_Applications_Recent.Count == 0)
            {
                _didLoadPredifinedRecents = true;
                List<ApplicationAudioSource> predefinedSources = ApplicationAudioSource.DefaultSources();
                // Walks the defaults from last to first, so both the stored list and the returned
                // list hold them reversed. For example, defaults [A,B,C] become [C,B,A], which
                // makes A the newest entry. The seed is not saved here.
                for (int aSource = predefinedSources.Count - 1; aSource >= 0; aSource--)
                {
                    ApplicationAudioSource source = predefinedSources[aSource];
                    _appSettings.Targets_Applications_Recent.Add(source.FileName);
                    returnList.Add(source);
                }
            }
            else
            {
                foreach (String file in _appSettings.Targets_Applications_Recent)
                {
                    // A stored file name that no longer yields a source is skipped but stays in
                    // the settings.
                    try
                    {
                        ApplicationAudioSource source = new ApplicationAudioSource(file);
                        returnList.Add(source);
                    }
                    catch
                    {
                        // Just ignore.
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// Remembers a device choice, meaning whether it was the system audio device and its driver
        /// GUID, then saves.
        /// </summary>
        internal void AddRecentDeviceSource(DeviceAudioSource newSource)
        {
            if (newSource is SystemAudioDevice)
            {
                _appSettings.System_Audio_WasLastUsed = true;
            }
            else
            {
                _appSettings.System_Audio_WasLastUsed = false;
            }

            // The GUID is stored for system audio too, but GetLastSource checks
            // System_Audio_WasLastUsed first and does not read the GUID in that case.
            _appSettings.Targets_Devices_LastUsed = newSource.DeviceGuid.DriverGuid;
            _appSettings.Targets_Devices_WasLastUsed = true;
            _appSettings.Save();
        }

        /// <summary>
        /// Moves newSource to the newest end of the recents, capped at five entries, and saves.
        /// Example: [a,b,c,d,e] plus f gives six entries, so a is trimmed, leaving [b,c,d,e,f].
        /// Adding c instead gives [a,b,d,e,c].
        /// </summary>
        internal void AddRecentSource(ApplicationAudioSource newSource)
        {
            List<ApplicationAudioSource> removeSources = new List<ApplicationAudioSource>();
            if (_appSettings.Targets_Applications_Recent == null)
            {
                _appSettings.Targets_Applications_Recent = new StringCollection();
            }

            // Matching uses ApplicationAudioSource.Equals on rebuilt objects, not string equality
            // of the names. Entries that fail to load cannot be matched, so they are not removed
            // here.
            foreach (String file in _appSettings.Targets_Applications_Recent)
            {
                try
                {
                    ApplicationAudioSource source = new ApplicationAudioSource(file);
                    // Remove any preexisting instances
                    if (source.Equals(newSource))
                    {
                        removeSources.Add(source);
                    }
                }
                catch
                {
                    // Just ignore.
                }
            }

            foreach (ApplicationAudioSource removeSource in removeSources)
            {
                try
                {
                    // Removes the first stored string equal to this file name. Each matching entry
                    // was queued, so duplicates are removed one per queued item.
                    _appSettings.Targets_Applications_Recent.Remove(removeSource.FileName);
                }
                catch
                {
                    // Just ignore.
                }
            }

            // Appended last so that GetLastSource, which takes Last(), returns this source next
            // time.
            _appSettings.Targets_Applications_Recent.Add(newSource.FileName);
            while (_appSettings.Targets_Applications_Recent.Count > 5)
            {
                _appSettings.Targets_Applications_Recent.RemoveAt(0);
            }

            // Clearing the device flag makes GetLastSource go straight to the recents.
            _appSettings.Targets_Devices_WasLastUsed = false;
            _appSettings.Save();
        }

        #endregion

        /// <summary>
        /// Restores the startup source from settings, trying devices first and recents second.
        /// Returns null when nothing fits or when anything throws.
        /// </summary>
        internal AudioSource GetLastSource()
        {
            try
            {
                // Check devices first
                if (_appSettings.Targets_Devices_WasLastUsed)
                {
                    // Once system audio was last used, the result is either that device or null;
                    // recents are not tried.
                    if (_appSettings.System_Audio_WasLastUsed)
                    {
                        if (SystemAudioDevice.IsInstalled())
                        {
                            return new SystemAudioDevice(new DeviceInformation());
                        }
                        else
                        {
                            return null;
                        }
                    }
                    // If no device matches the stored driver GUID, or the device list is null,
                    // control falls through to the recents.
                    Guid lastUsed = _appSettings.Targets_Devices_LastUsed;
                    List<DeviceAudioSource> devices = DeviceAudioSource.AvailableCaptureDevices();
                    if (devices != null)
                    {
                        foreach (DeviceAudioSource device in devices)
                        {
                            if (lastUsed == device.DeviceGuid.DriverGuid)
                            {
                                return device;
                            }
                        }
                    }
                }

                // Check recents, defaulting to nothing
                List<ApplicationAudioSource> recentSources = GetRecentSources();
                // The newest recent is used only when the list was not seeded with defaults.
                // GetRecentSources may set that flag during this very call, for example when the
                // recents were empty.
                if (recentSources != null && recentSources.Count > 0 && !_didLoadPredifinedRecents)
                {
                    return recentSources.Last();
                }

                return null;
            }
            catch (Exception e)
            {
                Logger.SharedLogger.Write("Exception while getting last source: {0}", e);
                return null;
            }
        }


        #region Audio Interception

        /// <summary>
        /// Starts interception on the current source only when one is set and the state is
        /// Inactive. Returns true on success, and false when the user cancels or the source cannot
        /// be captured. With no source, or in any other state, it returns true without doing
        /// anything.
        /// </summary>
        internal bool StartInterceptingAudio(bool isInteractive)
        {

            try
            {
                if (_currentSource != null && _currentState == SourceState.Inactive)
                {
                    // PendingActive is written straight to the field so no events are hooked until
                    // an attempt succeeds. It also stops a second call from starting while dialogs
                    // are open.
                    _currentState = SourceState.PendingActive;

                    // The first try passes false for both flags. The retries below pass true as
                    // the first flag, and true as the second only when the user picks the
                    // application-list button.
                    InterceptSourceResult interceptResult = _currentSource.StartInterceptingAudio(false, false);

                    if (interceptResult == InterceptSourceResult.BinaryInUse)
                    {
                        bool willRestart = true;
                        // Dispatcher.Invoke runs the dialog on the selector's UI thread and blocks
                        // until it returns. That is why willRestart and interceptResult, set
                        // inside the lambda, can be read afterwards on this thread.
                        _sourceSelectorButton.Dispatcher.Invoke(
                            (System.Action)(() =>
                            {
                                string mainText = string.Format("Airfoil must quit and relaunch {0} to capture its audio.", _currentSource.FriendlyName);
                                string detailText;
                                string button3Text = "";

                                if (SymeZa.Neurotransmitter.InstantOn.IsInstantHijackEnabled())
                                {
                                    detailText = string.Format("To avoid the need to quit and relaunch in the future, add {0} to the Instant On Application List.", _currentSource.FriendlyName);
                                    button3Text = "Add to Application List...";
                                }
                                else
                                {
                                    detailText = string.Format("To avoid the need to quit and relaunch in the future, turn on Instant On and add {0} to its Application List",
                                        _currentSource.FriendlyName);
                                    button3Text = "Activate Instant On...";
                                }

                                AlertBox alert = new AlertBox()
                                {
                                    Message = mainText,
                                    Detail = detailText
                                };
                                alert.AddButton("Cancel", AlertBoxResult.Button2, false, true, HorizontalAlignment.Left);
                                alert.AddButton("Just Quit and Relaunch", AlertBoxResult.Button1, true, false, HorizontalAlignment.Right);
                                alert.AddButton(button3Text, AlertBoxResult.Button3, false, false, HorizontalAlignment.Right);
                                AlertBoxResult result = alert.ShowDialog();

                                // Button1 is the default relaunch button and Button3 is the third
                                // button. Any other result, including closing the dialog, is
                                // treated as cancel.
                                if (result == AlertBoxResult.Button1)
                                {
                                    interceptResult = _currentSource.StartInterceptingAudio(true, false);
                                }
                                else if (result == AlertBoxResult.Button3)
                                {
                                    if (SymeZa.Neurotransmitter.InstantOn.IsInstantHijackEnabled() == false)
                                    {
                                        // If enabling fails, ActivateInstantOn only logs and warns
                                        // on a COMException, and the retry below still runs.
                                        ActivateInstantOn();    // If Instant On is off, turn it on.
                                    }

                                    interceptResult = _currentSource.StartInterceptingAudio(true, true);
                                    ShowWhiteListNotification();
                                }
                                else
                                {
                                    Logger.SharedLogger.Write("User chose not to restart {0}", _currentSource.FriendlyName);
                                    // Going through the setter refreshes metadata. The field is
                                    // set again after Invoke returns.
                                    CurrentState = SourceState.Inactive;
                                    willRestart = false;
                                }
                            }));

                        // A retried result continues into the checks below, so a relaunched
                        // program can still end up sandboxed, missing the driver, 64-bit or
                        // failed.
                        if (willRestart == false)
                        {
                            _currentState = SourceState.Inactive;
                            return false;
                        }
                    }

                    // Each refusal below first sets Inactive through the setter to refresh
                    // metadata, then shows a warning and returns false.
                    if (interceptResult == InterceptSourceResult.AppIsSandboxed)
                    {
                        Logger.SharedLogger.Write("Tried to intercept sandboxed app.");
                        CurrentState = SourceState.Inactive;
                        _sourceSelectorButton.Dispatcher.Invoke(
                        (System.Action)(() =>
                        {
                            string sourceName = _currentSource.FriendlyName;

                            AlertBox.ShowDialog(string.Format("Airfoil cannot capture from {0}.", sourceName),
                                                                string.Format("Unfortunately, Windows 8 walls Windows Store applications off from one another. This prevents Airfoil from capturing audio from {0}.\r\n\r\nWe hope to support audio capture from Windows Store applications in the future.", sourceName),
                                                                AlertBoxType.Warning, AlertBoxButtons.OK);
                        }));
                        _currentState = SourceState.Inactive;
                        return false;
                    }

                    // Interception is retried only if the user picks the first custom button and
                    // the driver reports installed after the install window closes. Otherwise the
                    // method returns false.
                    if (interceptResult == InterceptSourceResult.SystemAudioDriverNotInstalled)
                    {
                        bool didInstallSysAudio = false;
                        _sourceSelectorButton.Dispatcher.Invoke(
                        (System.Action)(() =>
                        {
                            string mainText = "System Audio Driver Required";
                            string explainText = "To transmit all audio, install the System Audio driver.";
                            List<string> customButtons = new List<string>();
                            customButtons.Add("Install...");
                            customButtons.Add("Cancel");

                            if (AlertBox.ShowDialog(mainText, explainText, AlertBoxType.Info, AlertBoxButtons.Custom, customButtons) == AlertBoxResult.Button1)
                            {
                                InstallDelegate install = new InstallDelegate(SystemAudioDevice.HandleInstall);
                                InstallExtrasWindow pane = new InstallExtrasWindow(SystemAudioDevice.IsInstalled(), install);
                                pane.ShowDialog();

                                // Checked again after the window closes because the user can close
                                // it without installing.
                                if (SystemAudioDevice.IsInstalled())
                                {
                                    interceptResult = _currentSource.StartInterceptingAudio(true, false);
                                    didInstallSysAudio = true;
                                }
                            }
                            else
                            {
                                didInstallSysAudio = false;
                            }
                        }));

                        if (didInstallSysAudio == false)
                        {
                            _currentState = SourceState.Inactive;
                            return false;
                        }
                    }

                    if (interceptResult == InterceptSourceResult.TargetIsICC64)
                    {
                        Logger.SharedLogger.Write("Tried to intercept 64 bit app.");
                        CurrentState = SourceState.Inactive;
                        _sourceSelectorButton.Dispatcher.Invoke(
                        (System.Action)(() =>
                        {
                            string sourceName = _currentSource.FriendlyName;

                            AlertBox.ShowDialog(string.Format("Airfoil cannot capture from 64-bit {0}.", sourceName),
                                                                string.Format("At this time, Airfoil cannot capture audio from 64-bit applications.\r\n\r\nWe hope to support this in the future.",
                                sourceName),
                                                                AlertBoxType.Warning, AlertBoxButtons.OK);
                        }));
                        _currentState = SourceState.Inactive;
                        return false;
                    }

                    // Any result other than Success, including a failed retry, throws here so the
                    // catch below shows the generic error.
                    if (interceptResult == InterceptSourceResult.Success)
                    {
                        // The setter hooks audio, stop and metadata events only at this point.
                        CurrentState = SourceState.Active;
                        Logger.SharedLogger.Write("Audio interception was sucessful.");

                        try
                        {
                            // Scripting failures are logged and do not undo a successful start.
                            _currentSource.ActivateScripting(2000);
                        }
                        catch (Exception e)
                        {
                            Logger.SharedLogger.Write("Exception while activating scripting: {0}", e);
                        }
                    }
                    else
                    {
                        throw new AudioSourceException();
                    }

                    return true;
                }

            }
            catch (Exception e)
            {
                Logger.SharedLogger.Write("Exception while trying to intercept audio {0}", e);
                // Resets to Inactive through the setter, which unhooks any events added before the
                // throw and refreshes metadata.
                CurrentState = SourceState.Inactive;

                _sourceSelectorButton.Dispatcher.Invoke(
                        (System.Action)(() =>
                        {
                            // _currentSource is non-null here because everything in the try runs
                            // inside the non-null branch.
                            AlertBox.ShowDialog("Audio interception failed", string.Format("Airfoil was unable to intercept audio from {0}, please try again. If this problem continues, please contact our support department for assistance.", _currentSource.FriendlyName), AlertBoxType.Error, AlertBoxButtons.OK);

                        }));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every metadata notice from the source rebuilds the images and forwards the update.
        /// </summary>
        void OnSourceMetadataUpdated(object sender, EventArgs e)
        {
            UpdateMetadata();
        }

        /// <summary>
        /// Runs when the source stops by itself. Stop unhooks the events and marks Inactive before
        /// listeners hear SourceStopped.
        /// </summary>
        void OnSourceStopped(object sender, EventArgs e)
        {
            Stop();

            if (SourceStopped != null) SourceStopped(this, e);
            OnSourceMetadataUpdated(this, new EventArgs());
        }
        #endregion

        #region ChangeSource

        /// <summary>
        /// Makes newSource current, saves it as recent and, if interception was active, stops the
        /// old source and starts the new one with the same isInteractive flag. A null newSource
        /// clears the selection without touching the recents. A source that is not an
        /// ApplicationAudioSource must be a DeviceAudioSource, or the cast throws.
        /// </summary>
        internal void ChangeSource(AudioSource newSource, bool isInteractive)
        {
            lock (_sourceLock)
            {
               
                _sourceSelectorButton.SelectedSource = newSource;

                if (newSource != null)
                {
                    if (newSource is ApplicationAudioSource)
                    {
                        AddRecentSource((ApplicationAudioSource)newSource);
                    }
                    else
                    {
                        AddRecentDeviceSource((DeviceAudioSource)newSource);
                    }
                }

                // Only Active restarts interception. PendingActive or Inactive just swap the
                // reference, so a new source waits for an explicit start.
                if (_currentState == SourceState.Active)
                {
                    Stop();
                    _currentSource = newSource;
                    // The result is ignored. A failure leaves the state Inactive with a dialog
                    // shown, and the swap still stands.
                    StartInterceptingAudio(isInteractive);
                }
                else
                {
                    _currentSource = newSource;
                }

                if (_currentSource != null)
                {
                    try
                    {
                        _currentSource.ActivateScripting(2000);
                    }
                    catch (Exception e)
                    {
                        Logger.SharedLogger.Write("Exception while activating scripting: {0}", e);
                    }
                }
            }
            // Listeners hear SourceChanged before the metadata refresh runs.
            if (SourceChanged != null) SourceChanged(this, new EventArgs());
            OnSourceMetadataUpdated(this, new EventArgs());
        }

        /// <summary>
        /// Choices made in the selector arrive here and are passed on as interactive.
        /// </summary>
        void OnSourceChanged(object sender, SourceSelectionEventArgs e)
        {    
            AudioSource newSource = e.SelectedSource;
            ChangeSource(newSource, true);
        }
        #endregion

        #region Stopping
        /// <summary>
        /// Can be called when inactive or with no source. It always ends in Inactive, which unhooks
        /// events when a source is set and refreshes metadata.
        /// </summary>
        internal void Stop()
        {

            lock (_sourceLock)
            {
                if (_currentSource != null)
                {
                    _currentSource.StopInterceptingAudio();
                }
                CurrentState = SourceState.Inactive;
            }
        }
        #endregion

        #region Sources
        /// <summary>
        /// Re-raises the source's audio with this controller as the sender.
        /// </summary>
        void OnSourceAudio(object sender, AudioEventArgs e)
        {
            if (AudioReceived != null) AudioReceived(this, e);
        }
        #endregion

        /// <summary>
        /// Lists selectable sources for a remote client under four fixed keys, and each key is
        /// present even when its list is empty. The keys also serve as the type argument of
        /// SetAudioSource, and each Identifier is the value it matches.
        /// </summary>
        internal override Dictionary<string, List<SymeZa.SlipstreamRemote.SSRSourceDictionary>> GetAvailableSources(int requestedIconSize)
        {
            var applications = ApplicationAudioSource.RunningSources();
            var audioDevices = DeviceAudioSource.AvailableCaptureDevices();
            // When the recents are empty, this also seeds the default recents into settings.
            var recentSources = GetRecentSources();

            var responseSources = new Dictionary<string, List<SymeZa.SlipstreamRemote.SSRSourceDictionary>>();
            responseSources["recentApplications"] = new List<SymeZa.SlipstreamRemote.SSRSourceDictionary>();
            responseSources["runningApplications"] = new List<SymeZa.SlipstreamRemote.SSRSourceDictionary>();
            responseSources["audioDevices"] = new List<SymeZa.SlipstreamRemote.SSRSourceDictionary>();
            responseSources["systemAudio"] = new List<SymeZa.SlipstreamRemote.SSRSourceDictionary>();

            foreach (ApplicationAudioSource source in recentSources)
            {
                var newDict = new SymeZa.SlipstreamRemote.SSRSourceDictionary();
                newDict.FriendlyName = source.FriendlyName;
                newDict.Identifier = source.FileName;
                // Icons are PNG bytes encoded as Base64. An empty string marks a source with no
                // icon.
                using (System.IO.MemoryStream iconMemoryStream = new System.IO.MemoryStream())
                {
                    var sourceIcon = source.IconOfSize(requestedIconSize);
                    if (sourceIcon != null)
                    {
                        sourceIcon.Save(iconMemoryStream, System.Drawing.Imaging.ImageFormat.Png);
                        newDict.Icon = Convert.ToBase64String(iconMemoryStream.ToArray());
                    }
                    else
                    {
                        newDict.Icon = "";
                    }
                }

                responseSources["recentApplications"].Add(newDict);
            }

            foreach (ApplicationAudioSource source in applications)
            {
                var newDict = new SymeZa.SlipstreamRemote.SSRSourceDictionary();
                newDict.FriendlyName = source.FriendlyName;
                newDict.Identifier = source.FileName;
                using (System.IO.MemoryStream iconMemoryStream = new System.IO.MemoryStream())
                {
                    var sourceIcon = source.IconOfSize(requestedIconSize);
                    if (sourceIcon != null)
                    {
                        sourceIcon.Save(iconMemoryStream, System.Drawing.Imaging.ImageFormat.Png);
                        newDict.Icon = Convert.ToBase64String(iconMemoryStream.ToArray());
                    }
                    else
                    {
                        newDict.Icon = "";
                    }
                }

                responseSources["runningApplications"].Add(newDict);
            }

            foreach (DeviceAudioSource device in audioDevices)
            {
                // Devices whose names contain any of these three substrings are left out. The
                // system audio device is reported separately below.
                if (!device.FriendlyName.Contains("VB-Audio Virtual Cable") &&
                    !device.FriendlyName.Contains("Primary Sound Capture Driver") &&
                    !device.FriendlyName.Contains("System Audio Driver"))
                {
                    var newDict = new SymeZa.SlipstreamRemote.SSRSourceDictionary();
                    newDict.FriendlyName = device.FriendlyName;
                    // SetAudioSource compares against this same Guid.ToString output, so the
                    // client must send the string back unchanged.
                    newDict.Identifier = device.DeviceGuid.DriverGuid.ToString();
                    using (System.IO.MemoryStream iconMemoryStream = new System.IO.MemoryStream())
                    {
                        var sourceIcon = device.IconOfSize(requestedIconSize);
                        if (sourceIcon != null)
                        {
                            sourceIcon.Save(iconMemoryStream, System.Drawing.Imaging.ImageFormat.Png);
                            newDict.Icon = Convert.ToBase64String(iconMemoryStream.ToArray());
                        }
                        else
                        {
                            newDict.Icon = "";
                        }
                    }

                    responseSources["audioDevices"].Add(newDict);
                }
            }

            if (SystemAudioDevice.IsInstalled())
            {
                SystemAudioDevice device = new SystemAudioDevice(new DeviceInformation());
                var newDict = new SymeZa.SlipstreamRemote.SSRSourceDictionary();
                newDict.FriendlyName = device.FriendlyName;
                // A fixed identifier. SetAudioSource selects system audio by the type string alone
                // and does not check it.
                newDict.Identifier = "windows.systemaudio";
                // When SourceImage is null, Icon is not assigned at all, unlike the other entries.
                if (device.SourceImage != null)
                {
                    using (System.IO.MemoryStream iconMemoryStream = new System.IO.MemoryStream())
                    {
                        var sourceIcon = device.IconOfSize(requestedIconSize);
                        if (sourceIcon != null)
                        {
                            sourceIcon.Save(iconMemoryStream, System.Drawing.Imaging.ImageFormat.Png);
                            newDict.Icon = Convert.ToBase64String(iconMemoryStream.ToArray());
                        }
                        else
                        {
                            newDict.Icon = "";
                        }
                    }
                }

                responseSources["systemAudio"].Add(newDict);
            }

            return responseSources;
        }

        /// <summary>
        /// Built once on first read and reused until CreateMetadataImages replaces it.
        /// </summary>
        internal override System.Drawing.Image MachineImage
        {
            get
            {
                if (_machineImage == null)
                {
                    _machineImage = DesktopImage.GetDisplayImage(null);
                }

                return _machineImage;
            }
        }

        /// <summary>
        /// Uses the current source's image as the badge at first read. Later source changes reach
        /// it only through CreateMetadataImages.
        /// </summary>
        internal override System.Drawing.Image BadgedMachineImage
        {
            get
            {
                if (_badgedMachineImage == null)
                {
                    _badgedMachineImage = DesktopImage.GetDisplayImage(_currentSource == null ? null : _currentSource.SourceImage);
                }

                return _badgedMachineImage;
            }
        }

        /// <summary>
        /// Builds both images before taking the lock, then swaps them in and disposes the old ones.
        /// Any image returned earlier by the getters is disposed at that point, so callers should
        /// not keep one.
        /// </summary>
        private void CreateMetadataImages()
        {
            System.Drawing.Image machineImage = DesktopImage.GetDisplayImage(null);
            System.Drawing.Image badgedMachineImage = DesktopImage.GetDisplayImage(_currentSource == null ? null : _currentSource.SourceImage);

            lock (_imageUpdateLock)
            {
                if (_machineImage != null) _machineImage.Dispose();
                _machineImage = machineImage;
                if (_badgedMachineImage != null) _badgedMachineImage.Dispose();
                _badgedMachineImage = badgedMachineImage;
            }
        }

        /// <summary>
        /// The images are rebuilt before the update notice, so handlers that read the getters see
        /// the new ones.
        /// </summary>
        private void UpdateMetadata()
        {
            CreateMetadataImages();
            OnMetadataDidUpdate(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ignores the track-metadata setting, unlike the text properties below.
        /// </summary>
        internal override System.Drawing.Image SourceIcon
        {
            get
            {
                if (_currentSource == null)
                {
                    return null;
                }
                else
                {
                    return _currentSource.SourceImage;
                }
            }
        }

        internal override System.Drawing.Image SourceIconOfSize(int requestedSize)
        {
            if (_currentSource == null)
            {
                return null;
            }
            else
            {
                return _currentSource.IconOfSize(requestedSize);
            }
        }

        /// <summary>
        /// GetMetadata returns object, and the cast throws if the source returns another type. The
        /// same holds for the string casts below.
        /// </summary>
        internal override System.Drawing.Image AlbumArt
        {
            get
            {
                if (_currentSource == null || !_appSettings.Enable_Track_Metadata)
                {
                    return null;
                }
                else
                {
                    return (System.Drawing.Image)_currentSource.GetMetadata(MetadataType.AlbumArt);
                }
            }
        }

        internal override string Title
        {
            get
            {
                if (_currentSource == null || !_appSettings.Enable_Track_Metadata)
                {
                    return null;
                }
                else
                {
                    return (string)_currentSource.GetMetadata(MetadataType.Title);
                }
            }
        }

        internal override string Album
        {
            get
            {
                if (_currentSource == null || !_appSettings.Enable_Track_Metadata)
                {
                    return null;
                }
                else
                {
                    return (string)_currentSource.GetMetadata(MetadataType.Album);
                }
            }
        }

        internal override string Artist
        {
            get
            {
                if (_currentSource == null || !_appSettings.Enable_Track_Metadata)
                {
                    return null;
                }
                else
                {
                    return (string)_currentSource.GetMetadata(MetadataType.Artist);
                }
            }
        }

        /// <summary>
        /// Returns the source's LongName, gated like the track fields.
        /// </summary>
        internal override string SourceID
        {
            get
            {
                if (_currentSource == null || !_appSettings.Enable_Track_Metadata)
                {
                    return null;
                }
                else
                {
                    return _currentSource.LongName;
                }
            }
        }

        internal override string SourceName
        {
            get
            {
                if (_currentSource == null || !_appSettings.Enable_Track_Metadata)
                {
                    return null;
                }
                else
                {
                    return _currentSource.FriendlyName;
                }
            }
        }

        /// <summary>
        /// Not gated by the track-metadata setting.
        /// </summary>
        internal override bool SupportsRemoteControl
        {
            get
            {
                if (_currentSource == null)
                {
                    return false;
                }
                else
                {
                    return _currentSource.SupportsRemoteControl;
                }
            }
        }

        /// <summary>
        /// False when track metadata is disabled in settings, even if the source could provide it.
        /// </summary>
        internal override bool ProvidesTrackMetadata
        {
            get
            {
                if (_currentSource == null || !_appSettings.Enable_Track_Metadata)
                {
                    return false;
                }
                else
                {
                    return _currentSource.ProvidesTrackMetadata;
                }
            }
        }

        /// <summary>
        /// Maps the three supported remote commands onto the source's commands. Any other command,
        /// a missing source or a source without remote control returns false without sending
        /// anything.
        /// </summary>
        internal override bool ExecuteRemoteCommand(SymeZa.SlipstreamRemote.SSRRemoteCommand command)
        {
            // An initial value that every branch reaching the send overwrites.
            var owsCommand = SymeZa.Hijacker.RemoteCommand.Next;

            if (command == SymeZa.SlipstreamRemote.SSRRemoteCommand.NextTrack)
            {
                owsCommand = Hijacker.RemoteCommand.Next;
            }
            else if (command == SymeZa.SlipstreamRemote.SSRRemoteCommand.PlayPause)
            {
                owsCommand = SymeZa.Hijacker.RemoteCommand.PlayPause;
            }
            else if (command == SymeZa.SlipstreamRemote.SSRRemoteCommand.PreviousTrack)
            {
                owsCommand = Hijacker.RemoteCommand.Previous;
            }
            else
            {
                return false;
            }

            if (_currentSource != null)
            {
                if (_currentSource.SupportsRemoteControl)
                {
                    return _currentSource.ExecuteRemoteCommand(owsCommand);
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts the key and Identifier pairs produced by GetAvailableSources and calls
        /// ChangeSource with isInteractive false. Returns false for an unknown type or when nothing
        /// matches. A null type throws.
        /// </summary>
        internal override bool SetAudioSource(string identifier, string type)
        {
            if (type.Equals("runningApplications"))
            {
                foreach (ApplicationAudioSource source in ApplicationAudioSource.RunningSources())
                {
                    // The comparison is exact and case-sensitive.
                    if (source.FileName.Equals(identifier))
                    {
                        this.ChangeSource(source, false);
                        return true;
                    }
                }
            }
            else if (type.Equals("recentApplications"))
            {
                foreach (ApplicationAudioSource source in this.GetRecentSources())
                {
                    if (source.FileName.Equals(identifier))
                    {
                        this.ChangeSource(source, false);
                        return true;
                    }
                }
            }
            else if (type.Equals("audioDevices"))
            {
                foreach (DeviceAudioSource device in DeviceAudioSource.AvailableCaptureDevices())
                {
                    if (device.DeviceGuid.DriverGuid.ToString().Equals(identifier))
                    {
                        this.ChangeSource(device, false);
                        return true;
                    }
                }
            }
            else if (type.Equals("systemAudio"))
            {
                // The identifier is not checked. Any request of this type selects a new system
                // audio device object if the driver is installed.
                if (SystemAudioDevice.IsInstalled())
                {
                    SystemAudioDevice device = new SystemAudioDevice(new DeviceInformation());

                    this.ChangeSource(device, false);
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Pairs a speaker with a password string and has no behavior of its own.
    /// </summary>
    class SpeakerPasswordPair
    {
        public AirTunes.Speaker TheSpeaker { get; set; }
        public string ThePassword{get; set;}
    }
}
