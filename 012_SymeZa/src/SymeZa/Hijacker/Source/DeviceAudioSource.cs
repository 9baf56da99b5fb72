using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace SymeZa.Hijacker
{
    /// <summary>
    /// A capture device (WASAPI, through NAudio). Its audio is converted to the sender's format by
    /// Media Foundation's resampler.
    /// </summary>
    public class DeviceAudioSource : AudioSource
    {
        /// <summary>
        /// 44.1 kHz, 16-bit stereo is 176,400 bytes a second; the 1/10 buffer below holds 17,640
        /// bytes (100 ms).
        /// </summary>
        static readonly WaveFormat OutputFormat = new WaveFormat(44100, 16, 2);

        /// <summary>
        /// Guards _capture and IsActive between start, stop and the capture's stop event, which
        /// runs on another thread.
        /// </summary>
        readonly object _captureLock = new object();
        IWaveIn _capture;
        BufferedWaveProvider _captured;
        MediaFoundationResampler _converter;
        byte[] _converted;

        public DeviceAudioSource(MMDevice device)
        {
            Device = device;
            // With no device, the names and IDs stay unset; SystemAudioDevice sets its own.
            if (device != null)
            {
                FriendlyName = device.FriendlyName;
                LongName = device.FriendlyName;
                ID = device.ID;
                DeviceID = device.ID;
            }
        }

        protected MMDevice Device { get; private set; }

        public string DeviceID { get; protected set; }

        /// <summary>
        /// The active capture devices; none where they can't be listed.
        /// </summary>
        public static List<DeviceAudioSource> AvailableCaptureDevices()
        {
            var devices = new List<DeviceAudioSource>();
            try
            {
                using (var enumerator = new MMDeviceEnumerator())
                {
                    foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                        devices.Add(new DeviceAudioSource(device));
                }
            }
            catch (Exception e)
            {
                // A failure partway through keeps the devices already added.
                Logger.Write("Couldn't list the capture devices: {0}", e);
            }
            return devices;
        }

        /// <summary>
        /// Virtual so that SystemAudioDevice can capture by loopback instead.
        /// </summary>
        internal virtual IWaveIn CreateCapture()
        {
            return new WasapiCapture(Device);
        }

        public override InterceptSourceResult StartInterceptingAudio()
        {
            lock (_captureLock)
            {
                // Starting again while running changes nothing and still reports success.
                if (IsActive)
                    return InterceptSourceResult.Success;
                IWaveIn capture;
                try
                {
                    capture = CreateCapture();
                }
                catch (Exception e)
                {
                    Logger.Write("Couldn't open {0}: {1}", FriendlyName, e);
                    return InterceptSourceResult.FatalError;
                }
                try
                {
                    // With ReadFully off, Read returns only buffered data, which ends the drain
                    // loop in OnDataAvailable. Overflowing samples are dropped, not thrown on,
                    // when conversion falls behind.
                    _captured = new BufferedWaveProvider(capture.WaveFormat) { ReadFully = false, DiscardOnBufferOverflow = true };
                    // Failing here is taken to mean Media Foundation is unavailable, hence
                    // NoMMFLibs.
                    _converter = new MediaFoundationResampler(_captured, OutputFormat);
                    _converted = new byte[OutputFormat.AverageBytesPerSecond / 10];
                }
                catch (Exception e)
                {
                    Logger.Write("Media Foundation can't convert the audio of {0}: {1}", FriendlyName, e);
                    capture.Dispose();
                    return InterceptSourceResult.NoMMFLibs;
                }
                // Hooked before StartRecording so that no data and no stop is missed.
                capture.DataAvailable += OnDataAvailable;
                capture.RecordingStopped += OnRecordingStopped;
                try
                {
                    capture.StartRecording();
                }
                catch (Exception e)
                {
                    Logger.Write("Couldn't capture from {0}: {1}", FriendlyName, e);
                    capture.Dispose();
                    _converter.Dispose();
                    return InterceptSourceResult.FatalError;
                }
                // Stored only once recording has started, so TakeCapture hands back only a running
                // capture.
                _capture = capture;
                IsActive = true;
                return InterceptSourceResult.Success;
            }
        }

        // The running capture, which the source lets go of.
        IWaveIn TakeCapture()
        {
            lock (_captureLock)
            {
                IWaveIn capture = _capture;
                _capture = null;
                IsActive = false;
                return capture;
            }
        }

        public override void StopInterceptingAudio()
        {
            IWaveIn capture = TakeCapture();
            if (capture == null)
                return;
            // Unhooked first so that no more data reaches _converter while it is being disposed.
            capture.DataAvailable -= OnDataAvailable;
            capture.RecordingStopped -= OnRecordingStopped;
            capture.Dispose();
            _converter.Dispose();
        }

        void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            // Runs on the capture's thread.
            _captured.AddSamples(e.Buffer, 0, e.BytesRecorded);
            int count;
            // Drains everything the resampler can give now; 0 means the buffer is empty.
            while ((count = _converter.Read(_converted, 0, _converted.Length)) > 0)
            {
                // Copied because _converted is reused by the next Read, while listeners may keep
                // the data.
                var data = new byte[count];
                Buffer.BlockCopy(_converted, 0, data, 0, count);
                OnAudioReceived(new AudioEventArgs(data, 0));
            }
        }

        // The device went away, or failed: the source stops.
        void OnRecordingStopped(object sender, StoppedEventArgs e)
        {
            IWaveIn capture = TakeCapture();
            if (capture == null)
                return;
            // e.Exception is null when nothing failed.
            Logger.Write("Capture from {0} stopped: {1}", FriendlyName, e.Exception);
            // Raised on the capture's own thread, which Dispose waits for.
            ThreadPool.QueueUserWorkItem(state =>
            {
                capture.Dispose();
                _converter.Dispose();
            });
            // Raised only when the source had not already been stopped.
            OnSourceStopped();
        }
    }

    /// <summary>
    /// All the audio the computer plays: a loopback capture of an output device (the default one
    /// for null).
    /// </summary>
    public class SystemAudioDevice : DeviceAudioSource
    {
        // The capture device of the System Audio driver that 006 installs.
        const string DriverDeviceName = "VB-Audio Virtual Cable";

        public SystemAudioDevice(MMDevice device) : base(device)
        {
            FriendlyName = "System Audio";
            LongName = "All the audio this computer plays";
            ID = "windows.systemaudio";
            DeviceID = ID;
        }

        internal override IWaveIn CreateCapture()
        {
            // No device means the default output device.
            return Device == null ? new WasapiLoopbackCapture() : new WasapiLoopbackCapture(Device);
        }

        /// <summary>
        /// Whether the System Audio driver is installed: its device is among the capture devices.
        /// </summary>
        public static bool IsInstalled()
        {
            // A substring match on the friendly name. If the devices can't be listed, the result
            // is false.
            return AvailableCaptureDevices().Exists(device => device.FriendlyName.Contains(DriverDeviceName));
        }

        /// <summary>
        /// Runs the System Audio installer (006, beside this assembly) to install the driver, or to
        /// remove it; true when the installer succeeded. Installing needs administrator rights.
        /// </summary>
        public static bool HandleInstall(bool install)
        {
            // CodeBase is a URI; LocalPath turns it into a file path.
            string folder = Path.GetDirectoryName(new Uri(typeof(SystemAudioDevice).Assembly.CodeBase).LocalPath);
            // No argument installs; "/r" removes.
            var start = new ProcessStartInfo(Path.Combine(folder, "SystemAudioInstaller.exe"), install ? "" : "/r");
            // Redirection requires UseShellExecute to be false, so the installer runs with the
            // caller's rights and no elevation prompt.
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            try
            {
                using (Process installer = Process.Start(start))
                {
                    // Output is read to the end before WaitForExit, so a full pipe can't stall the
                    // installer.
                    string output = installer.StandardOutput.ReadToEnd();
                    installer.WaitForExit();
                    Logger.Write("System Audio installer ({0}): {1}", installer.ExitCode, output);
                    // Only exit code 0 counts as success; failing to start the installer gives
                    // false from the catch.
                    return installer.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't run the System Audio installer: {0}", e);
                return false;
            }
        }
    }
}
