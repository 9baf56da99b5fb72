using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.DirectX.DirectSound;
using SymeZa.AirTunes.Net;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// Plays timed audio (16-bit stereo, 44.1 kHz) on a DirectSound output device: what Play is given
    /// for time t is heard when the RTP clock (RtpTiming) reaches t + TimeAdjustment. The device's
    /// clock drifts from that one; a few milliseconds are made up by resampling (AudioResampler),
    /// more by skipping or padding with silence. A thread of its own keeps the device's looping
    /// buffer filled a buffer time ahead of what it plays.
    /// </summary>
    internal class DirectSoundPlayer : ISyncedAudioPlayer
    {
        const int kRate = 44100;
        const int kFrameBytes = 4;
        const int kFillInterval = 20; // ms
        const double kDeadband = 0.005; // seconds off that are left alone
        const double kResyncLimit = 0.05; // seconds off after which the position jumps
        const double kMaxRateChange = 0.005; // the most the resampler speeds up or slows down
        const int kMaxQueuedFrames = 10 * kRate;

        readonly object mLock = new object();
        readonly List<KeyValuePair<long, short[]>> mBlocks = new List<KeyValuePair<long, short[]>>(); // first frame, samples
        readonly AudioResampler mResampler = new AudioResampler();
        readonly int mBufferMs;
        Device mDevice;
        SecondaryBuffer mBuffer;
        int mBufferBytes;
        int mNextWrite = -1;
        long mPosition; // the frame to be written next
        double mTimeAdjustment = double.NaN;
        float mVolume = 1.0f;
        bool mMuted;
        bool mPaused;
        Thread mThread;
        volatile bool mStopping;

        public DirectSoundPlayer(Guid deviceID, int bufferMs)
        {
            mBufferMs = bufferMs;
            ChangePlaybackDevice(IntPtr.Zero, deviceID);
        }

        public void Flush()
        {
            lock (mBlocks)
            {
                mBlocks.Clear();
            }
        }

        /// <summary>
        /// Queues data to be heard at time (seconds) + TimeAdjustment; at most ten seconds are kept.
        /// </summary>
        public void Play(byte[] data, double time)
        {
            var samples = new short[data.Length / 2];
            Buffer.BlockCopy(data, 0, samples, 0, samples.Length * 2);
            lock (mBlocks)
            {
                mBlocks.Add(new KeyValuePair<long, short[]>((long)Math.Round(time * kRate), samples));
                if (mBlocks.Count * samples.Length / 2 > kMaxQueuedFrames)
                {
                    mBlocks.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// 0 to 1.
        /// </summary>
        public float PlaybackVolume
        {
            get { return mVolume; }
            set
            {
                lock (mLock)
                {
                    mVolume = value;
                    ApplyVolume();
                }
            }
        }

        public bool Muted
        {
            get { return mMuted; }
            set
            {
                lock (mLock)
                {
                    mMuted = value;
                    ApplyVolume();
                }
            }
        }

        /// <summary>
        /// Seconds from the times Play is given to the RTP clock; NaN (nothing is played) until set.
        /// </summary>
        public double TimeAdjustment
        {
            get { return mTimeAdjustment; }
            set { mTimeAdjustment = value; }
        }

        public void Start()
        {
            mThread = new Thread(Run);
            mThread.IsBackground = true;
            mThread.Name = "DirectSoundPlayer";
            mThread.Start();
        }

        public void Pause()
        {
            lock (mLock)
            {
                mPaused = true;
                mBuffer.Stop();
            }
        }

        public void Resume()
        {
            lock (mLock)
            {
                mPaused = false;
                mNextWrite = -1;
                mBuffer.Play(0, BufferPlayFlags.Looping);
            }
        }

        public void Stop()
        {
            mStopping = true;
            if (mThread != null)
            {
                mThread.Join();
            }
            lock (mLock)
            {
                mBuffer.Stop();
                mDevice.Dispose();
            }
        }

        /// <summary>
        /// Opens the device with that Guid (the default one if it can't be opened) and plays on it
        /// from now on; ownerHwnd owns it (the desktop if IntPtr.Zero).
        /// </summary>
        public void ChangePlaybackDevice(IntPtr ownerHwnd, Guid deviceID)
        {
            Device device;
            try
            {
                device = new Device(deviceID);
            }
            catch (Exception ex)
            {
                Logger.Write("Output device {0} failed ({1}), the default one plays", deviceID, ex.Message);
                device = new Device();
            }
            if (ownerHwnd == IntPtr.Zero && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                ownerHwnd = GetDesktopWindow();
            }
            device.SetCooperativeLevel(ownerHwnd, CooperativeLevel.Priority);

            var format = new WaveFormat();
            format.FormatTag = WaveFormatTag.Pcm;
            format.Channels = 2;
            format.SamplesPerSecond = kRate;
            format.BitsPerSample = 16;
            format.BlockAlign = kFrameBytes;
            format.AverageBytesPerSecond = kRate * kFrameBytes;
            var description = new BufferDescription(format);
            description.ControlVolume = true;
            description.GlobalFocus = true;
            description.BufferBytes = 2 * format.AverageBytesPerSecond;
            var buffer = new SecondaryBuffer(description, device);
            buffer.Write(0, new byte[description.BufferBytes], LockFlag.None);

            lock (mLock)
            {
                if (mBuffer != null)
                {
                    mBuffer.Stop();
                    mDevice.Dispose();
                    if (mThread != null && !mPaused)
                    {
                        buffer.Play(0, BufferPlayFlags.Looping);
                    }
                }
                mDevice = device;
                mBuffer = buffer;
                mBufferBytes = description.BufferBytes;
                mNextWrite = -1;
                ApplyVolume();
            }
        }

        void ApplyVolume()
        {
            // Hundredths of a decibel, -10000 (silence) to 0.
            int attenuation = mMuted || mVolume <= 0 ? -10000 : (int)(2000 * Math.Log10(Math.Min(mVolume, 1.0f)));
            mBuffer.Volume = Math.Max(-10000, attenuation);
        }

        void Run()
        {
            lock (mLock)
            {
                if (!mPaused)
                {
                    mBuffer.Play(0, BufferPlayFlags.Looping);
                }
            }
            while (!mStopping)
            {
                Thread.Sleep(kFillInterval);
                lock (mLock)
                {
                    if (!mPaused)
                    {
                        Fill();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the buffer up to the buffer time ahead of the play cursor (from the write cursor
        /// on after an underrun).
        /// </summary>
        void Fill()
        {
            int play, write;
            mBuffer.GetCurrentPosition(out play, out write);
            int ahead = mBufferMs * kRate / 1000 * kFrameBytes;
            int queued = (mNextWrite - play + mBufferBytes) % mBufferBytes;
            if (mNextWrite < 0 || queued > ahead + mBufferBytes / 4)
            {
                mNextWrite = write;
                queued = (write - play + mBufferBytes) % mBufferBytes;
            }
            int frames = (ahead - queued) / kFrameBytes;
            if (frames <= 0)
            {
                return;
            }

            double heardAt = RtpTiming.Now.TotalSeconds + queued / (double)(kRate * kFrameBytes);
            var data = new byte[frames * kFrameBytes];
            Buffer.BlockCopy(NextFrames(frames, heardAt), 0, data, 0, data.Length);
            mBuffer.Write(mNextWrite, data, LockFlag.None);
            mNextWrite = (mNextWrite + data.Length) % mBufferBytes;
        }

        /// <summary>
        /// The frames to be heard from heardAt (RTP clock) on: silence until the time is known,
        /// else the queued audio from the position, which jumps to heardAt when far off and is
        /// otherwise read a little faster or slower until it is back within the deadband.
        /// </summary>
        short[] NextFrames(int frames, double heardAt)
        {
            var output = new short[frames * 2];
            double adjustment = mTimeAdjustment;
            if (double.IsNaN(adjustment))
            {
                return output;
            }

            double behind = heardAt - adjustment - mPosition / (double)kRate;
            if (Math.Abs(behind) > kResyncLimit)
            {
                mPosition = (long)Math.Round((heardAt - adjustment) * kRate);
                behind = 0;
            }
            double rateOut = kRate;
            if (Math.Abs(behind) > kDeadband)
            {
                rateOut = kRate / (1 + Math.Max(-kMaxRateChange, Math.Min(kMaxRateChange, behind)));
            }
            int needed = rateOut == kRate ? frames : mResampler.frames_in_cnt(kRate, rateOut, frames);
            mResampler.resample_i2ch16(Read(needed), kRate, output, rateOut, frames);
            mPosition += needed;
            return output;
        }

        /// <summary>
        /// The queued audio of frames frames from the position (silence where none is queued);
        /// what ends before it is dropped.
        /// </summary>
        short[] Read(int frames)
        {
            var samples = new short[frames * 2];
            long end = mPosition + frames;
            lock (mBlocks)
            {
                mBlocks.RemoveAll(block => block.Key + block.Value.Length / 2 <= mPosition);
                foreach (KeyValuePair<long, short[]> block in mBlocks)
                {
                    long from = Math.Max(mPosition, block.Key);
                    long to = Math.Min(end, block.Key + block.Value.Length / 2);
                    if (from < to)
                    {
                        Array.Copy(block.Value, (from - block.Key) * 2, samples, (from - mPosition) * 2, (to - from) * 2);
                    }
                }
            }
            return samples;
        }

        [DllImport("user32.dll")]
        static extern IntPtr GetDesktopWindow();
    }
}
