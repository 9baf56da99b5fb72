using System;
using System.Drawing;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SymeZa.Hijacker.Source.Scripting;
using SymeZa.SlipstreamRemote;

namespace SymeZa.Hijacker
{
    /// <summary>
    /// A buffer of captured audio: 16-bit stereo PCM at 44.1 kHz, interleaved, from the process
    /// ProcessID (0 for a device).
    /// </summary>
    public class AudioEventArgs : EventArgs
    {
        public AudioEventArgs(byte[] audioData, int processID)
        {
            AudioData = audioData;
            ProcessID = processID;
        }

        public byte[] AudioData { get; private set; }
        public int ProcessID { get; private set; }
    }

    /// <summary>
    /// Something the sender can capture audio from: an application, a capture device or the
    /// system's audio. Track data and remote control come from the scripting interface of its
    /// player, once ActivateScripting has found one. In the settings a source is kept as its kind
    /// and ID.
    /// </summary>
    [JsonConverter(typeof(AudioSourceConverter))]
    public abstract class AudioSource
    {
        readonly object _scriptLock = new object();
        TargetScriptInterface _script;
        int _scriptGeneration;

        public string FriendlyName { get; protected set; }
        public string LongName { get; protected set; }
        public string ID { get; protected set; }

        /// <summary>
        /// True from a successful StartInterceptingAudio until StopInterceptingAudio or
        /// SourceStopped.
        /// </summary>
        public bool IsActive { get; protected set; }

        /// <summary>Null when the source has no icon.</summary>
        public virtual Icon SourceIcon
        {
            get { return null; }
        }

        public Bitmap SourceImage
        {
            get
            {
                Icon icon = SourceIcon;
                return icon == null ? null : icon.ToBitmap();
            }
        }

        public Bitmap IconOfSize(int size)
        {
            Bitmap image = SourceImage;
            if (image == null)
                return null;
            using (image)
                return new Bitmap(image, size, size);
        }

        public abstract InterceptSourceResult StartInterceptingAudio();
        public abstract void StopInterceptingAudio();

        public event EventHandler<AudioEventArgs> AudioReceived;
        public event EventHandler SourceStopped;
        public event EventHandler MetadataUpdated;

        protected void OnAudioReceived(AudioEventArgs e)
        {
            AudioReceived?.Invoke(this, e);
        }

        protected void OnSourceStopped()
        {
            SourceStopped?.Invoke(this, EventArgs.Empty);
        }

        protected void OnMetadataUpdated()
        {
            MetadataUpdated?.Invoke(this, EventArgs.Empty);
        }

        #region Scripting

        /// <summary>
        /// The scripting interface of the source's player, or null when it has none.
        /// </summary>
        internal virtual TargetScriptInterface CreateScriptInterface()
        {
            return null;
        }

        /// <summary>
        /// Looks for the player's scripting interface in the background (it may wait for the
        /// player); MetadataUpdated tells when one is active.
        /// </summary>
        public void ActivateScripting()
        {
            int generation;
            lock (_scriptLock)
            {
                if (_script != null)
                    return;
                generation = ++_scriptGeneration;
            }
            ThreadPool.QueueUserWorkItem(state =>
            {
                TargetScriptInterface script = null;
                try
                {
                    script = CreateScriptInterface();
                }
                catch (Exception e)
                {
                    Logger.Write("Couldn't start scripting for {0}: {1}", FriendlyName, e);
                }
                if (script == null)
                    return;
                lock (_scriptLock)
                {
                    // Deactivated, or activated again, while this one was starting.
                    if (generation != _scriptGeneration)
                    {
                        script.Dispose();
                        return;
                    }
                    _script = script;
                    script.MetadataUpdated += OnScriptMetadataUpdated;
                    script.TargetWillQuit += OnScriptTargetWillQuit;
                }
                OnMetadataUpdated();
            });
        }

        public void DeactivateScripting()
        {
            TargetScriptInterface script;
            lock (_scriptLock)
            {
                _scriptGeneration++;
                script = _script;
                _script = null;
            }
            if (script == null)
                return;
            script.MetadataUpdated -= OnScriptMetadataUpdated;
            script.TargetWillQuit -= OnScriptTargetWillQuit;
            script.Dispose();
            OnMetadataUpdated();
        }

        void OnScriptMetadataUpdated(object sender, EventArgs e)
        {
            OnMetadataUpdated();
        }

        // Raised on the player's own threads, so the interface is let go from another one.
        void OnScriptTargetWillQuit(object sender, EventArgs e)
        {
            ThreadPool.QueueUserWorkItem(state => DeactivateScripting());
        }

        TargetScriptInterface Script
        {
            get
            {
                lock (_scriptLock)
                    return _script;
            }
        }

        TargetScriptInterface TrackDataScript
        {
            get
            {
                TargetScriptInterface script = Script;
                return script != null && script.ProvidesTrackData() ? script : null;
            }
        }

        public bool SupportsRemoteControl
        {
            get
            {
                TargetScriptInterface script = Script;
                return script != null && script.SupportsRemoteControl();
            }
        }

        public bool ProvidesTrackMetadata
        {
            get { return TrackDataScript != null; }
        }

        public string TrackTitle
        {
            get { return TrackDataScript?.GetTrackTitle(); }
        }

        public string ArtistName
        {
            get { return TrackDataScript?.GetTrackArtist(); }
        }

        public string AlbumName
        {
            get { return TrackDataScript?.GetTrackAlbum(); }
        }

        public Image AlbumArt
        {
            get { return TrackDataScript?.GetAlbumArt(); }
        }

        /// <summary>
        /// Passes a remote's command to the player; false when it has no remote control or the
        /// command failed.
        /// </summary>
        public bool ExecuteRemoteCommand(SSRRemoteCommand command)
        {
            TargetScriptInterface script = Script;
            if (script == null || !script.SupportsRemoteControl())
                return false;
            switch (command)
            {
                case SSRRemoteCommand.PlayPause:
                    return script.TogglePlay();
                case SSRRemoteCommand.NextTrack:
                    return script.SkipNext();
                case SSRRemoteCommand.PreviousTrack:
                    return script.SkipPrevious();
            }
            return false;
        }

        #endregion
    }

    /// <summary>
    /// Keeps a source in the settings as {"Kind", "ID"} and makes it again from them; a device
    /// that is gone comes back as null.
    /// </summary>
    class AudioSourceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(AudioSource).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            AudioSource source = (AudioSource)value;
            new JObject(
                new JProperty("Kind", source is SystemAudioDevice ? "System" : source is DeviceAudioSource ? "Device" : "Application"),
                new JProperty("ID", source.ID)).WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            JObject saved = JObject.Load(reader);
            string id = (string)saved["ID"];
            switch ((string)saved["Kind"])
            {
                case "System":
                    return new SystemAudioDevice(null);
                case "Device":
                    return DeviceAudioSource.AvailableCaptureDevices().Find(device => device.ID == id);
            }
            return new ApplicationAudioSource(id);
        }
    }
}
