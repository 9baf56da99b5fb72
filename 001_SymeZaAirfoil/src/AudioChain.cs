/*
 * Routes intercepted audio from the current source through optional effects, then through the
 * fixer, silence monitor and meters, and finally to the speaker cabinet. Several publishers drive
 * the chain. The event aggregator supplies source changes and interception results, the speaker
 * cabinet reports speakers becoming active or inactive, and settings and the defaults manager set
 * the silence monitor and fixer bypass. One lock is shared by the speaker and source handlers, so
 * interception is never started or stopped against two sources at once. Gain, Balance and the EQ
 * together decide HasActiveEffects, which chooses the plain or processed path for each buffer.
 */
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.AirTunes;
using SymeZa.Hijacker;
using SymeZa.Neurotransmitter;
using SymeZa.Transduction;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SymeZa.Airfoil
{
    class AudioChain : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local before the null check, so a subscriber leaving
            // between the check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private Settings _appSettings;
        private SpeakerCabinet _speakers;
        private AudioSource _audioSource;
        /// <summary>
        /// Held by OnActiveSpeakersChanged and OnAudioSourceChanged, so reading IsActive and then
        /// starting or stopping interception happen as one step against one source.
        /// </summary>
        private object _sourceLock = new object();
        private IEventAggregator _eventAggregator;

        private bool _hasActiveEffects;
        public bool HasActiveEffects
        {
            get { return _hasActiveEffects; }
            // Every assignment notifies bound views and publishes EffectsChangedEvent, even when
            // the value is unchanged. For that reason _eventAggregator must be set before anything
            // writes this property.
            private set
            {
                _hasActiveEffects = value;
                NotifyPropertyChanged("HasActiveEffects");
                _eventAggregator.GetEvent<EffectsChangedEvent>().Publish(_hasActiveEffects);
            }
        }
        public FXNode Effects { get; private set; }
        public AudioFixerNode Fixer { get; private set; }

        /// <summary>
        /// Stored in settings rather than in a field, so the value persists; each set re-evaluates
        /// whether the effects path is needed.
        /// </summary>
        public float Gain
        {
            get { return _appSettings.Effects_Gain; }
            set
            {
                _appSettings.Effects_Gain = value;
                NotifyPropertyChanged("Gain");
                CheckAudioEnhancements();
            }
        }

        public float Balance
        {
            get { return _appSettings.Effects_Balance; }
            set
            {
                _appSettings.Effects_Balance = value;
                NotifyPropertyChanged("Balance");
                CheckAudioEnhancements();
            }
        }

        public SilenceMonitorNode SilenceMonitor { get; private set; }
        public MetersNode Meters { get; private set; }

        /// <summary>
        /// Order matters here. The aggregator must be assigned before Gain and Balance are written,
        /// because their setters reach HasActiveEffects, which publishes. Effects must also exist
        /// first, because CheckAudioEnhancements reads Effects.IsFlat.
        /// </summary>
        internal AudioChain(Settings appSettings, SpeakerCabinet cab, Microsoft.Practices.Prism.PubSubEvents.IEventAggregator eventAggregator)
        {
            _speakers = cab;
            _speakers.ActiveSpeakersChanged += OnActiveSpeakersChanged;

            _appSettings = appSettings;
            _appSettings.PropertyChanged += SettingsChanged;

            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<AudioSourceChangedEvent>().Subscribe(OnAudioSourceChanged);
            _eventAggregator.GetEvent<AudioInterceptionStateChanged>().Subscribe(OnInterceptionStateChanged);

            DefaultsManager.SharedManager.WellformednessChanged += new EventHandler(OnWellformednessChanged);

            Effects = new FXNode();
            // Subscribed before the saved preset is applied, so any PropertyChanged the node
            // raises while taking new levels re-checks HasActiveEffects.
            Effects.PropertyChanged += OnEffectsChanged;

            string savedPreset = _appSettings.EQ_Preset_Name;

            // A missing or empty saved preset name is replaced in settings by the flat preset
            // before the levels are applied.
            if (savedPreset == null || savedPreset == "")
            {
                _appSettings.EQ_Preset_Name = "Flat (Off)";
            }
            SetEQValues(_appSettings.EQ_Preset_Name);

            // Writing the stored values back through the setters runs their notification and
            // effect check once at start-up.
            Gain = _appSettings.Effects_Gain;
            Balance = _appSettings.Effects_Balance;

            Fixer = new AudioFixerNode();
            Fixer.TimeLimit = 10.0f; // 10 minutes
            Fixer.PropertyChanged += OnAudioFixerChanged;
            CheckFixerBypass();

            SilenceMonitor = new SilenceMonitorNode();
            SilenceMonitor.Bypass = !_appSettings.Silence_Monitor_Enabled;
            // The stored minutes are multiplied by 60, so a setting of 5 gives a TimeLimit of 300.
            SilenceMonitor.TimeLimit = _appSettings.Silence_Monitor_Minutes * 60;
            SilenceMonitor.PropertyChanged += SilenceMonitor_PropertyChanged;

            Meters = new MetersNode();

            CheckAudioEnhancements();
        }

        /// <summary>
        /// Built-in preset names are checked before custom ones, so a custom preset with a built-in
        /// name is never applied. An unknown or empty name leaves the current levels unchanged.
        /// </summary>
        public void SetEQValues(string preset)
        {
            if (preset == null || preset == "")
            {
                return;
            }

            if (Effects.Presets.Contains(preset))
            {
                SetNamedPresetValues(preset);
            }
            else if (_appSettings.CustomPresets.ContainsKey(preset))
            {
                SetCustomPresetValues(_appSettings.CustomPresets[preset]);
            }
        }

        private void CheckAudioEnhancements()
        {
            // Any nonzero balance or gain, or a non-flat EQ, turns on the processed path. For
            // example, Gain 0, Balance 0 and a flat EQ give false, so buffers are converted
            // straight to samples.
            HasActiveEffects = Balance != 0.0f || Gain != 0.0f || ! Effects.IsFlat;
        }

        void OnWellformednessChanged(object sender, EventArgs e)
        {
            CheckFixerBypass();
        }

        void SilenceMonitor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Acts only when LimitElapsed changes to true. After every speaker is disconnected,
            // the monitor is reset so it can elapse again.
            if (e.PropertyName == "LimitElapsed" && SilenceMonitor.LimitElapsed)
            {
                _speakers.DisconnectAll();
                SilenceMonitor.ResetMonitor();
            }
        }

        void OnInterceptionStateChanged(InterceptStatus status)
        {
            // Any result other than Success drops all speakers, including results this class
            // publishes itself.
            if (status.result != InterceptSourceResult.Success)
            {
                _speakers.DisconnectAll();
            }
        }

        void OnEffectsChanged(object sender, PropertyChangedEventArgs e)
        {
            CheckAudioEnhancements();
        }

        void OnAudioFixerChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forwarded only when Triggered changes and is left true; the event carries a null
            // payload.
            if (e.PropertyName == "Triggered" && Fixer.Triggered)
            {
                _eventAggregator.GetEvent<FixerStatusChangedEvent>().Publish(null);
            }
        }

        void OnActiveSpeakersChanged(object sender, bool hasActiveSpeakers)
        {
            lock (_sourceLock)
            {
                // With no source there is nothing to start or stop.
                if (_audioSource == null)
                {
                    return;
                }

                // Losing every speaker marks the fixer as reset, and interception is then stopped
                // below.
                if (! hasActiveSpeakers)
                {
                    Fixer.WasReset = true;
                }
                // Interception starts only when speakers appear and the source is idle. The result
                // is published, so a failure disconnects speakers through
                // OnInterceptionStateChanged.
                if (hasActiveSpeakers && ! _audioSource.IsActive)
                {
                    InterceptStatus status = new InterceptStatus();
                    status.appName = _audioSource.FriendlyName;
                    status.result = _audioSource.StartInterceptingAudio();
                    _eventAggregator.GetEvent<AudioInterceptionStateChanged>().Publish(status);
                }
                else if (! hasActiveSpeakers && _audioSource.IsActive)
                {
                    _audioSource.StopInterceptingAudio();
                }
            }
        }

        void OnAudioSourceChanged(AudioSource theSource)
        {
            lock (_sourceLock)
            {
                bool wasActive = false;
                // The old source's handlers are removed first, so its buffers stop reaching this
                // chain. If the old source was intercepting, it is stopped and the new source is
                // started in its place, which keeps the active state across the switch.
                if (_audioSource != null)
                {
                    _audioSource.SourceStopped -= OnSourceStopped;
                    _audioSource.AudioReceived -= OnSourceGeneratedAudio;
                    if (_audioSource.IsActive)
                    {
                        _audioSource.StopInterceptingAudio();
                        wasActive = true;
                    }
                }
                _audioSource = theSource;
                if (_audioSource != null)
                {
                    _audioSource.AudioReceived += OnSourceGeneratedAudio;
                    _audioSource.SourceStopped += OnSourceStopped;

                    if (wasActive)
                    {
                        InterceptStatus status = new InterceptStatus();
                        status.appName = _audioSource.FriendlyName;
                        status.result = _audioSource.StartInterceptingAudio();
                        _eventAggregator.GetEvent<AudioInterceptionStateChanged>().Publish(status);
                    }
                }
            }
        }

        void OnSourceStopped(object sender, EventArgs e)
        {
            _speakers.DisconnectAll();
        }

        void OnSourceGeneratedAudio(object sender, AudioEventArgs e)
        {
            // An empty buffer still reaches the silence monitor, so quiet time keeps counting, but
            // it skips the other nodes and the speakers.
            if (e.AudioData.Length == 0)
            {
                SilenceMonitor.ProcessAudio(new short[]{});
                return;
            }

            short[] output;
            if (! HasActiveEffects)
            {
                output = AudioConversion.ShortAsByteBufferToShortBuffer(e.AudioData);
            }
            else
            {
                // Splits the interleaved 16-bit data into per-channel float buffers, applies EQ,
                // then gain, then balance in place, and re-interleaves the result to 16-bit
                // samples.
                float[][] floatBuffers = AudioConversion.ShortAsByteBufferToFloatBufer(e.AudioData);
                Effects.ApplyFX(floatBuffers);
                AudioAdjustments.ApplyGain(floatBuffers, Gain);
                AudioAdjustments.ApplyBalance(floatBuffers, Balance);
                output = AudioConversion.FloatSplitToShortInterleaved(floatBuffers);
            }

            // The same final buffer feeds the fixer, silence monitor and meters, then goes to the
            // speakers tagged with the producing process ID.
            Fixer.ProcessAudio(output);
            SilenceMonitor.ProcessAudio(output);
            Meters.ProcessAudio(output);

            _speakers.ProcessAudio(e.ProcessID, output);
        }

        void SettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the silence monitor node in step with later settings changes, using the same
            // conversions as the constructor.
            if (e.PropertyName == "Silence_Monitor_Enabled")
            {
                SilenceMonitor.Bypass = !_appSettings.Silence_Monitor_Enabled;
            }
            
            if (e.PropertyName == "Silence_Monitor_Minutes")
            {
                SilenceMonitor.TimeLimit = _appSettings.Silence_Monitor_Minutes * 60;
            }
        }

        private void SetCustomPresetValues(float[] values)
        {
            Effects.SetLevels(values);
        }

        private void SetNamedPresetValues(string preset)
        {
            Effects.SetLevels(preset);
        }

        private void CheckFixerBypass()
        {
            // The fixer is bypassed exactly when the defaults manager reports IsAllgood, so it
            // runs only while any other wellformedness value is reported.
            bool newBypass = (DefaultsManager.SharedManager.SignalWellFormedness() == SignalWellformedness.IsAllgood);
            Fixer.Bypass = newBypass;
        }

        public float[] GetEffectValues()
        {
            return Effects.Levels;
        }
    }
}
