/*
 * Connects the speaker list UI, the speaker cabinet and the audio source controller. Connect
 * requests made while the source is not active go into _waitingForSource. An asynchronous source
 * start then drains that queue, connecting each queued speaker or clearing the queue on failure.
 * CheckSpeakerStatus stops the source once no speaker is Connected or Connecting and nothing is
 * queued. Per-speaker volumes and passwords are stored in application settings as strings of the
 * form "mac:value". Cabinet events may arrive off the UI thread, so list updates and dialogs go
 * through the list's Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using SymeZa.AirTunes;
using SymeZa.Airfoil.Properties;
using SymeZa.Epidermis;
using SymeZa.Hijacker;

namespace SymeZa.Airfoil
{
    class SpeakersController
    {
        private Settings _appSettings;
        private SpeakerCabinet _speakerCabinet;
        internal SpeakerCabinet Speakers {
            get { return _speakerCabinet; }
        }
        SpeakerList _speakerList;
        SourceController _sourceController;
        /// <summary>
        /// Pending connect requests, each holding a speaker and an optional password. Every add,
        /// drain and removal is done under a lock on this list, because the start callback runs on
        /// another thread.
        /// </summary>
        List<SpeakerPasswordPair> _waitingForSource;
        /// <summary>
        /// Last level passed to SetSystemVolumeLevel. Speakers added later take this level when
        /// volume linking is on.
        /// </summary>
        float _systemVolumeLevel;

        internal SpeakersController (SpeakerList theList, SourceController sourceController, Settings appSettings)
        {
            _appSettings = appSettings;
            _sourceController = sourceController;
            // Subscribes before the cabinet is created, so a source change reaches local speakers
            // from the start.
            _sourceController.SourceChanged += new EventHandler (sourceController_SourceChanged);

            _speakerList = theList;
            _speakerList.AddHandler (SpeakerControl.TransmitButtonClickedEvent, new RoutedEventHandler (OnSpeakerTransmitButtonClicked));
            _speakerList.AddHandler (SpeakerControl.SpeakerStateChangedEvent, new RoutedEventHandler (OnSpeakerStateChanged));

            _speakerCabinet = new SpeakerCabinet (160, _appSettings.OutputDevice, _sourceController);
            _speakerCabinet.DidAddSpeaker += new EventHandler<SpeakerCabinetEventArgs> (CabinetDidAddSpeaker);
            _speakerCabinet.DidRemoveSpeaker += new EventHandler<SpeakerCabinetEventArgs> (CabinetDidRemoveSpeaker);
            _speakerCabinet.DidIdle += new EventHandler<IdleEventArgs> (CabinetDidIdle);
            // Lets the cabinet start connections through the same path as the transmit button,
            // including queuing.
            _speakerCabinet.RemoteConnectionDelegate = ConnectSpeakerDel;

            _waitingForSource = new List<SpeakerPasswordPair> ();

            _appSettings.PropertyChanged += OnPropertyChanged;
        }

        void sourceController_SourceChanged (object sender, EventArgs e)
        {
            // Only local speakers are affected. A connected one is bypassed when the source
            // switches to system audio. A bypassed one is reconnected through ConnectSpeaker when
            // the source moves away from system audio.
            _speakerCabinet.SortedForEach ((s) => {
                if (s.SpeakerType == SpeakerType.Local) {
                    if (s.State == SpeakerState.Connected && _sourceController.IsSystemAudio) {
                        s.BypassConnect ();
                    }
                    else if (s.State == SpeakerState.Bypassed && !_sourceController.IsSystemAudio) {
                        // there was a transition from system to other while waiting
                        ConnectSpeaker (s);
                    }
                }
            });
        }

        /// <summary>
        /// Keeps the list's link flag in step with the Audio_LinkVolume setting. When OutputDevice
        /// changes, it resets the local speaker's player to the new device.
        /// </summary>
        void OnPropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals ("Audio_LinkVolume")) {
                _speakerList.IsVolumeLinked = _appSettings.Audio_LinkVolume;
            } else if (e.PropertyName.Equals("OutputDevice")) {
                ((Speaker) _speakerCabinet.TheLocalSpeaker).ResetAudioPlayer(_appSettings.OutputDevice);
            }
        }

        internal void DisconnectAll ()
        {
            // Each disconnect is wrapped separately, so one failing speaker does not stop the rest
            // from disconnecting.
            _speakerCabinet.SortedForEach ((s) => {
                try {
                    s.Disconnect ();
                } catch (Exception e) {
                    Console.Write ("Exception while disconnecting speaker. {0}", e);
                }
            });
            // Once every speaker is disconnected, this may stop the source.
            CheckSpeakerStatus ();
        }

        /// <summary>
        /// Returns true if at least one speaker is Connected or Connecting, and false for an empty
        /// cabinet.
        /// </summary>
        internal bool HasActiveSpeakers ()
        {
            bool hasConnections = false;
            _speakerCabinet.SortedForEach ((s) => {
                var isConnected = true;
                if(s.State == SpeakerState.Connected || s.State == SpeakerState.Connecting) {
                    hasConnections |= isConnected;
                }   
            });
            return hasConnections;
        }

        void CheckSpeakerStatus ()
        {
            // While requests are queued, the source is kept running, because the start callback
            // still has to connect those speakers.
            if (_waitingForSource.Count > 0)
                return;

            // if we don't have any active speakers, stop the source controller
            if (!HasActiveSpeakers() && _sourceController.CurrentState == SourceState.Active) {
                _sourceController.Stop ();
            }
        }

        internal void Start ()
        {
            _speakerCabinet.Start ();
        }

        internal void Stop ()
        {
            // The cabinet is disposed after stopping, so Start must not be called on this
            // controller again.
            _speakerCabinet.Stop ();
            _speakerCabinet.Dispose ();
        }

        internal void IncreaseVolume ()
        {
            _speakerList.RaiseVolume ();
        }

        internal void DecreaseVolume ()
        {
            _speakerList.LowerVolume ();
        }

        internal void SetSystemVolumeLevel (float newVolume)
        {
            _systemVolumeLevel = newVolume;
            // Every speaker gets the same level. The stored value is also used by
            // CabinetDidAddSpeaker for speakers that appear later.
            _speakerCabinet.ForEach (speaker => speaker.Volume = newVolume);
            _speakerList.UpdateVolumeLevels ();
        }

        /// <summary>
        /// Replaces this speaker's "mac:volume" entry and saves the settings. For a MAC of "AA" and
        /// a volume of 0.75, the entry is "AA:0.75". Null entries met during the scan are removed.
        /// Any exception is logged and the save is skipped.
        /// </summary>
        void SaveVolume(Speaker speaker)
        {
            if (speaker == null)
                return;

            try {
                if (_appSettings.SpeakerVolume == null) {
                    _appSettings.SpeakerVolume = new StringCollection ();
                }
                else {
                    // First remove any existing mac address:volume entries
                    for (int i = 0; i < _appSettings.SpeakerVolume.Count; i++) {
                        if (_appSettings.SpeakerVolume [i] == null) {
                            _appSettings.SpeakerVolume.RemoveAt (i);
                        }
                        else if (_appSettings.SpeakerVolume [i].StartsWith (speaker.MacAddress + ":")) {
                            _appSettings.SpeakerVolume.RemoveAt (i);
                        }
                    }
                }

                // Now add the mac adddress:volume pair
                _appSettings.SpeakerVolume.Add(speaker.MacAddress + ":" + speaker.Volume.ToString(CultureInfo.InvariantCulture));
                _appSettings.Save ();
            } catch (Exception e) {
                Logger.SharedLogger.Write ("Exception while saving volume, defaulting to 1.0: {0}", e);
            }
        }

        /// <summary>
        /// Returns the stored volume from the first entry with this speaker's "mac:" prefix that
        /// parses. A parse failure is logged and scanning continues. A null speaker, missing
        /// settings, no matching entry or any other exception all give 1.0.
        /// </summary>
        float LoadVolume (Speaker speaker)
        {
            try {
                if (speaker == null) {
                    return 1.0f;
                }
                if (_appSettings.SpeakerVolume == null) {
                    return 1.0f;
                }
                else {
                    for (int i = 0; i < _appSettings.SpeakerVolume.Count; i++) {
                        if (_appSettings.SpeakerVolume [i] == null) {
                            _appSettings.SpeakerVolume.RemoveAt (i);
                        }
                        else if (_appSettings.SpeakerVolume [i].StartsWith (speaker.MacAddress + ":")) {
                            // Everything after the prefix is the value, so MAC addresses that
                            // contain colons still split correctly.
                            string val = _appSettings.SpeakerVolume[i].Substring (speaker.MacAddress.Length + 1);
                            try {
                                return float.Parse(val, CultureInfo.InvariantCulture);
                            } catch (FormatException) {
                                Logger.SharedLogger.Write ("Failed to load vol. Format exception {0}", val);
                            } catch (OverflowException) {
                                Logger.SharedLogger.Write ("Failed to load vol. Overflow exception {0}", val);
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Logger.SharedLogger.Write ("Exception while loading volume, defaulting to 1.0: {0}", e);
            }

            return 1.0f;
        }

        internal void ToggleMute ()
        {
            _speakerList.ToggleMute ();
        }

        /// <summary>
        /// Maps MAC address to speaker name. For duplicate MACs, the first speaker in sorted order
        /// wins.
        /// </summary>
        internal Dictionary<string,string> VisibleSpeakers()
        {
            Dictionary<string,string> speakers = new Dictionary<string,string>();

            _speakerCabinet.SortedForEach ((s) => {
                if(!speakers.ContainsKey(s.MacAddress)) {
                    speakers.Add(s.MacAddress, s.Name);
                }
            });

            return speakers;
        }

        #region Processing Audio

        internal void ProcessAudio (int sourcePid, short[] data)
        {
            _speakerCabinet.ProcessAudio (sourcePid, data);
        }
        #endregion

        #region Connecting Speakers

        /// <summary>
        /// Matches the cabinet's delegate type, which has no password parameter.
        /// </summary>
        internal void ConnectSpeakerDel(Speaker speaker) {
            ConnectSpeaker(speaker);
        }

        /// <summary>
        /// With system audio as the source, a local speaker is first switched to the previous
        /// default playback device. If reading that device fails, Guid.Empty is passed. With no
        /// source, the user is warned and all speakers are deactivated. An active source connects
        /// the speaker right away. An inactive source queues the request and starts interception
        /// asynchronously. Any other state only queues the request. That queue is drained only by
        /// SourceControllerStartCallback, so this branch relies on a start begun earlier.
        /// </summary>
        internal void ConnectSpeaker (Speaker speaker, string password = null)
        {
            if (_sourceController.IsSystemAudio && speaker is LocalSpeaker) {
                Guid oldDef = Guid.Empty;
                Logger.SharedLogger.Write ("Loading previous device guid");
                try {
                    var systemAudioDevice = (SystemAudioDevice)_sourceController.CurrentSource;
                    oldDef = systemAudioDevice.GetOldDefaultDeviceGuid ();
                } catch (Exception e) {
                    Logger.SharedLogger.Write ("Exception while trying to get previous device guid {0}", e);
                }
                Logger.SharedLogger.Write ("Previous Device Guid: {0}", oldDef.ToString ());
                ((LocalSpeaker)speaker).ChangePlaybackDevice (oldDef);
            }

            if (_sourceController.CurrentSource == null) {
                AlertBox.ShowDialog ("Airfoil Could Not Begin Transmitting", "Please select an audio source in the Source menu at the top of Airfoil's main window.", AlertBoxType.WARNING);
                _speakerList.DeactivateAll ();
                return;
            }

            if (_sourceController.CurrentState == SourceState.Active) {
                if (password != null) {
                    speaker.Connect(password);
                }
                else {                
                    speaker.Connect();
                }
            } else if (_sourceController.CurrentState == SourceState.Inactive) {
                // Marked Connecting before queuing, so HasActiveSpeakers counts the speaker while
                // the source starts.
                speaker.SetState (SpeakerState.Connecting);
                lock (_waitingForSource) {
                    var speakerPassword = new SpeakerPasswordPair();
                    speakerPassword.TheSpeaker = speaker;
                    speakerPassword.ThePassword = password;
                    _waitingForSource.Add(speakerPassword);
                }
                SourceController.AsyncStartDelegate del = new SourceController.AsyncStartDelegate (_sourceController.StartInterceptingAudio);
                // Runs on a thread-pool thread, and the result arrives in
                // SourceControllerStartCallback.
                del.BeginInvoke(true, SourceControllerStartCallback, null);
            } else {
                speaker.SetState (SpeakerState.Connecting);
                lock (_waitingForSource) {
                    var speakerPassword = new SpeakerPasswordPair ();
                    speakerPassword.TheSpeaker = speaker;
                    speakerPassword.ThePassword = password;
                    _waitingForSource.Add (speakerPassword);
                }
            }
        }

        void OnSpeakerTransmitButtonClicked (object sender, RoutedEventArgs e)
        {
            // The clicked control toggles its speaker: an inactive one connects, and any other
            // state disconnects.
            SpeakerControl source = (SpeakerControl)e.OriginalSource;
            if (source.CurrentState == SpeakerState.Inactive) {
                ConnectSpeaker (source.Speaker);
            } else {
                source.Speaker.Disconnect();

                // If we disconnected the last speaker, try to stop
                CheckSpeakerStatus();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the asynchronous start finishes. The delegate is
        /// recovered from the AsyncResult so that EndInvoke can return the start result or rethrow
        /// its exception.
        /// </summary>
        void SourceControllerStartCallback(IAsyncResult ar)
        {
            SourceController.AsyncStartDelegate startDel = (SourceController.AsyncStartDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate;
            bool success = false;
            try {
                // An AudioSourceException leaves success false, so the queued speakers are
                // deactivated below after the alert.
                success = startDel.EndInvoke(ar);
            } catch (AudioSourceException) {
                _speakerList.Dispatcher.Invoke(new Action(() => {
                    AlertBox.ShowDialog("Unable to Intercept Audio", "Airfoil was unable to intercept audio from {0}. Please try again. If you continue to have trouble, please contact Support.", AlertBoxType.ERROR);
                }));
            }

            // Every queued speaker is connected, or the queue is cleared, under the same lock that
            // guards adds, so no queued request is lost. The list is deactivated on its dispatcher
            // before that lock is taken, so the lock is never held while waiting for the UI thread.
            if (success) {
                lock(_waitingForSource) {
                    foreach (var speakerPassword in _waitingForSource) {
                        if (speakerPassword.ThePassword != null) {
                            speakerPassword.TheSpeaker.Connect (speakerPassword.ThePassword);
                        } else {
                            speakerPassword.TheSpeaker.Connect ();
                        }
                    }
                    _waitingForSource.Clear();
                }
            } else {
                // deactivate the waiting speakers
                _speakerList.Dispatcher.Invoke (new Action (() => _speakerList.DeactivateAll ()));
                lock(_waitingForSource) {
                    _waitingForSource.Clear ();
                }
            }
        }

        /// <summary>
        /// CheckSpeakerStatus runs only when a speaker becomes Inactive, so the source can stop
        /// after the last one drops.
        /// </summary>
        void OnSpeakerStateChanged (object sender, RoutedEventArgs e)
        {
            if (((SpeakerControl)e.OriginalSource).CurrentState == SpeakerState.Inactive) {
                // only look at speaker state if transitioned to Inactive
                CheckSpeakerStatus ();
            }
        }
        
        /// <summary>
        /// May run off the UI thread, which is why CheckAccess picks between a direct call and a
        /// Dispatcher invoke. The speaker's final volume is the system level when linking is on.
        /// Otherwise it is the saved level, or 1.0 if none is saved. Volume changes are subscribed
        /// only after these assignments, so they do not reach SaveVolume through this handler.
        /// </summary>
        void CabinetDidAddSpeaker (object sender, SpeakerCabinetEventArgs e)
        {
            if (_appSettings.Audio_LinkVolume) {
                e.Speaker.Volume = _systemVolumeLevel;
            }
            e.Speaker.SpeakerRequestsPassword += new EventHandler<SpeakerRequestsPasswordEventArgs> (SpeakerRequestsPassword);

            if (_speakerList.CheckAccess ()) {
                _speakerList.AddSpeaker (e.Speaker);
            }
            else { _speakerList.Dispatcher.Invoke ((Action<Speaker>)_speakerList.AddSpeaker, e.Speaker); }
            float loadedVolume = LoadVolume (e.Speaker);
            e.Speaker.Volume = loadedVolume;
            if (_appSettings.Audio_LinkVolume) {
                e.Speaker.Volume = _systemVolumeLevel;
            }
            _speakerList.Dispatcher.Invoke (new Action (() => _speakerList.UpdateVolumeLevels ()));
            e.Speaker.SpeakerVolumeChanged += new EventHandler<SpeakerVolumeDidChangeEventArgs> (SpeakerVolumeChanged);

            // Auto-transmit is looked up per MAC address and goes through the normal connect path,
            // including queuing.
            if (Preferences.IsAutoTransmit(e.Speaker.MacAddress, _appSettings)) {
                ConnectSpeaker(e.Speaker);
            }
        }

        void SpeakerVolumeChanged(object sender, SpeakerVolumeDidChangeEventArgs e)
        {
            // Save volume for the speaker
            Speaker speaker = (Speaker) sender;
            SaveVolume(speaker);
        }

        /// <summary>
        /// If the saved password equals the one already in the event args, it is deleted and not
        /// offered again, so the user is prompted instead. The prompt runs through a synchronous
        /// Invoke on the UI thread, so e.Password is set before this handler returns. A password is
        /// saved only when the user confirms, enters a non-empty value and ticks the save option.
        /// </summary>
        void SpeakerRequestsPassword (object sender, SpeakerRequestsPasswordEventArgs e)
        {
            // Only Speaker can ask us for a password
            Speaker speaker = (Speaker)sender;

            string p = LoadPassword (speaker);
            if (p != null && p.Equals (e.Password)) {
                DeleteSavedPassword (speaker);
                p = null;
            }
            e.Password = p;
            if (e.Password == null) {
                // Message on the UI thread
                _speakerList.Dispatcher.Invoke(new Action(() => {
                    string password;
                    bool shouldSavePassword;

                    if (AlertBox.ShowPasswordDialog(string.Format("{0} requires a password:", speaker.Name), out password, out shouldSavePassword) == AlertBoxResult.OK) {
                        e.Password = password;                
                        if (e.Password != null && e.Password.Length > 0) {
                            if (shouldSavePassword) {                
                                SavePassword (speaker, e.Password);
                            }
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Returns the text after the first "mac:" prefix, so passwords may contain colons. Returns
        /// null when nothing is stored.
        /// </summary>
        string LoadPassword (Speaker speaker) {
            if (_appSettings.SpeakerPassword == null) {
                return null;
            }
            else {
                for (int i = 0; i < _appSettings.SpeakerPassword.Count; i++) {
                    if (_appSettings.SpeakerPassword [i].StartsWith (speaker.MacAddress + ":")) {
                        return _appSettings.SpeakerPassword [i].Substring (speaker.MacAddress.Length + 1);
                    }
                }
            }
            return null;
        }

        void SavePassword (Speaker speaker, string password) 
        {
            // Removes any old entry before adding, so each MAC has at most one entry.
            DeleteSavedPassword (speaker);
            if (_appSettings.SpeakerPassword == null) {
                _appSettings.SpeakerPassword = new StringCollection ();
            }
            _appSettings.SpeakerPassword.Add(speaker.MacAddress + ":" + password);
            _appSettings.Save ();
        }

        /// <summary>
        /// Does not save the settings itself. A removal made from SpeakerRequestsPassword is
        /// persisted only when Save is next called.
        /// </summary>
        void DeleteSavedPassword (Speaker speaker) {
            if (_appSettings.SpeakerPassword != null) {
                for (int i = 0; i < _appSettings.SpeakerPassword.Count; i++) {
                    if (_appSettings.SpeakerPassword [i].StartsWith (speaker.MacAddress + ":")) {
                        _appSettings.SpeakerPassword.RemoveAt (i);
                    }
                }
            }
        }

        void CabinetDidRemoveSpeaker (object sender, SpeakerCabinetEventArgs e)
        {
            // A new delegate for the same target and method compares equal, so this removes the
            // handler added in CabinetDidAddSpeaker.
            e.Speaker.SpeakerRequestsPassword -= new EventHandler<SpeakerRequestsPasswordEventArgs> (SpeakerRequestsPassword);

            if (_speakerList.CheckAccess ()) {
                _speakerList.RemoveSpeaker (e.Speaker);
            }
            else { _speakerList.Dispatcher.Invoke ((Action<Speaker>)_speakerList.RemoveSpeaker, e.Speaker); }

            // clean up any queued connect requests from this speaker
            lock(_waitingForSource) {
                // Only the first queued request for this speaker is removed.
                SpeakerPasswordPair waitingSpeaker = null;
                foreach (var speakerPassword in _waitingForSource) {
                    if (speakerPassword.TheSpeaker.Equals (e.Speaker)) {
                        waitingSpeaker = speakerPassword;
                        break;
                    }
                }
                if (waitingSpeaker != null) {
                    _waitingForSource.Remove (waitingSpeaker);
                }
            }

            // The removed speaker may have been the last active one or the last queued one, so the
            // source may now stop.
            CheckSpeakerStatus();
        }
        #endregion

        void CabinetDidIdle (object sender, IdleEventArgs e)
        {

        }
    }
}
