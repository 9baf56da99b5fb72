using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using SymeZa.AirTunes.Server;
using SymeZa.AirTunes.Server.Rtp;
using SymeZa.Transduction;

using Microsoft.DirectX.DirectSound;

namespace SymeZa.AirfoilSpeakers
{
    /// <summary>
    /// Plays timestamped network packets through a looping DirectSound buffer, matching each packet
    /// time to the time its samples will actually be heard.
    /// </summary>
    internal class LocalAudioPlayer : ISyncedAudioPlayer
    {
        private MetersNode _metersNode;

        public ICloseSignaler CloseSignaler
        {
            get
            {
                return mCloseSignaler;
            }
        }

        /// <summary>
        /// Allowed drift in seconds between packet time and playback time before packets are
        /// dropped or silence is inserted.
        /// </summary>
        private const double kTimeSyncRadius = 0.05; // 50 ms
        private double mLastPlayedTime = 0;
        private PlayingFlags mPlayingState = PlayingFlags.WaitingToStart;
        private SortedList<double, Packet> mPacketList = new SortedList<double, Packet>();
        private Queue<Packet> mPacketQueue = new Queue<Packet>();

        /// <summary>
        /// Each fill pass writes about 0.2 s of audio, and the playback thread wakes at this same
        /// interval.
        /// </summary>
        private const double kFillBufferTime = 0.2; // double buffered
        private int mSampleBufferCount = 0;
        /// <summary>
        /// 352800 bytes is 2 seconds of 44.1 kHz 16-bit stereo (44100 × 4 × 2). Packets larger than
        /// the free space here throw.
        /// </summary>
        private byte[] mSampleBuffer = new byte[352800]; // The upper end of the sample time buffer, samples are pumped into here until we get a whole packet

        private const double kMinSpaceFromWritePtr = 0.2;

        private double mTimeAdjustment = 0;
        private double mPacketTimeDelta = 0;

        private bool mShouldReset = false;

        private EventWaitHandle mStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        private ICloseSignaler mCloseSignaler;

        private Device dsoundDevice;
        private SecondaryBuffer dsoundBuffer;
        private const int kRate = 44100;

        private int mBufferBytes;
        private double mBytesPerSec;
        private bool mPlaying;
        /// <summary>
        /// -1 means no write position chosen yet; the first FillBuffer sets it ahead of the write
        /// cursor.
        /// </summary>
        private int mNextWrite = -1;
        private System.Guid _outputDeviceID;
        /// <summary>
        /// Padding means the next packet is ahead of playback, so silence is written first to line
        /// it up.
        /// </summary>
        private enum PlayingFlags
        {
            WaitingToStart = 0,
            Playing = 1,
            PlayingEmptyBuffer = 2,
            Padding = 3
        };
        private struct Packet
        {
            public PacketFlags Flags;
            public byte[] Data;
            public double Time;

            public Packet(byte[] _data, double _time)
            {
                Flags = PacketFlags.None;
                Data = _data;
                Time = _time;
            }
            public Packet(PacketFlags _flags, byte[] _data, double _time)
            {
                Flags = _flags;
                Data = _data;
                Time = _time;
            }
        };
        private enum PacketFlags
        {
            None = 0,
            Flush = 1 << 0
        };

        public LocalAudioPlayer(ICloseSignaler closeSignaler, System.Guid outputDeviceID, MetersNode metersNode)
		{
            _metersNode = metersNode;

            _outputDeviceID = outputDeviceID;

			mCloseSignaler = closeSignaler;
			dsoundDevice = GetDSoundDevice();

			// The desktop window owns the device on Windows; elsewhere there is no user32.
			IntPtr handle = Environment.OSVersion.Platform == PlatformID.Win32NT ? NativeMethods.GetDesktopWindow() : IntPtr.Zero;
			dsoundDevice.SetCooperativeLevel(handle, CooperativeLevel.Priority);

			WaveFormat fmt = new WaveFormat();
			fmt.FormatTag = WaveFormatTag.Pcm;
			fmt.Channels = 2;
			fmt.SamplesPerSecond = kRate;
			fmt.BlockAlign = (short)4; // 2 channels, 2 bytes per sample
			fmt.AverageBytesPerSecond = fmt.SamplesPerSecond * fmt.BlockAlign;
			fmt.BitsPerSample = 16;
			mBytesPerSec = fmt.AverageBytesPerSecond;

			BufferDescription dsDesc = new BufferDescription(fmt);
			dsDesc.ControlVolume = true;
			dsDesc.GlobalFocus = true;
			dsDesc.ControlPositionNotify = true;
			dsDesc.LocateInSoftware = true;
			// 2 × 176400 = 352800 bytes. The buffer is zeroed next so the looping start plays
			// silence, not leftover memory.
			mBufferBytes = dsDesc.BufferBytes = 2 * fmt.AverageBytesPerSecond;  // 2 second buffer, double the size of the lookahead

			dsoundBuffer = new SecondaryBuffer(dsDesc, dsoundDevice);
			dsoundBuffer.Write(0, new byte[mBufferBytes], LockFlag.None);
		}

		public void Reset()
		{
			mShouldReset = true;
		}

		public void Run()
		{
			mShouldReset = false;
			var thread = new System.Threading.Thread(new System.Threading.ThreadStart(AudioRunThread));
            thread.Start();
		}

		public void StartPlay()
		{
			mPlaying = true;
			mPlayingState = PlayingFlags.PlayingEmptyBuffer;
		}

		public void StopPlay()
		{
			mPlaying = false;
			mPlayingState = PlayingFlags.WaitingToStart;
		}

		/// <summary>
		/// Block until we are done playing
		/// </summary>
		public void Stop()
		{
			mStopEvent.WaitOne();
		}

        /// <summary>
        /// Called from the network side; packets only enter the locked queue here and are moved to
        /// the sorted list on the playback thread.
        /// </summary>
        public void Play(byte[] data, double time)
        {
            // Meters Node should take us all the way to a byte stream.
            // the input data is an array of shorts comining in from the network.
            // the output data will also be an array of shorts, but we need to know that.

            short[] asshorts =  AudioConversion.ShortAsByteBufferToShortBuffer(data);

            _metersNode.ProcessAudio(asshorts);

            byte[] asbytes = new byte[2 * asshorts.Length];

            Buffer.BlockCopy(asshorts, 0, asbytes, 0, asbytes.Length);

            Packet packet = new Packet(asbytes, time);

			lock (mPacketQueue)
			{
				mPacketQueue.Enqueue(packet);
			}
        }

        private short[] ShortAsByteBufferToShortBuffer(byte[] buffer)
        {
            short[] shortBuffer = new short[buffer.Length / 2];
            for (int i = 0; i < shortBuffer.Length; i++)
            {
                shortBuffer[i] = (short)((buffer[(i * 2) + 1] << 8) | buffer[i * 2]);
            }
            return shortBuffer;
        }

        public double TimeAdjustment
        {
            set { mTimeAdjustment = value; }
        }

        /// <summary>
        /// DirectSound volume is in hundredths of a decibel, from -10000 up to 0. The getter
        /// reverses the setter: -2000 becomes 10^-1 = 0.1.
        /// </summary>
        public float PlaybackVolume
        {
            get
            {
                // 0 to 1
                double value = (double)dsoundBuffer.Volume / 2000;
                value = Math.Pow(10, value);
                if (value < 0.000001)
                    value = 0.0;

                return (float)value;
            }
            set
            {
                // 0 to 1
                double gain = 0.0000000001;
                double speed = 1 - gain;
                // 2000 × log10(v); v = 0.5 gives about -602. The tiny gain keeps log10 finite at
                // 0, and the clamps then limit the result to -10000 up to 0.
                int ivalue = (int)((Math.Log10(speed * value + gain)) * 200 * 10);
                ivalue = Math.Max(-10000, ivalue);
                ivalue = Math.Min(0, ivalue);
                Logger.Write("Setting volume to {0} = {1}", value, ivalue);
                dsoundBuffer.Volume = ivalue;
            }
        }

        /// <summary>
        /// The flush marker goes through the same queue as audio, so it drops only packets that
        /// were queued before it.
        /// </summary>
        public void Flush()
        {
            lock (mPacketQueue)
			{
				mPacketQueue.Enqueue(new Packet(PacketFlags.Flush, null, 0));
			};
        }

        /// <summary>
        /// Tries the saved device GUID first. On failure it takes the first enumerated device that
        /// opens, disposing the others, and finally falls back to the default device.
        /// </summary>
        private Device GetDSoundDevice()
        {
            Device device = null;

            try
            {
                Logger.Write("Trying to use default device with Guid: {0}", _outputDeviceID);

                // allocating device with a bad guid will throw an exception
                device = new Device(_outputDeviceID);

            }
            catch
            {
                Logger.Write("Default device failed to initialize.");

                // GetDsoundDevices never seems to throw an exception, so alloc it inside the 'catch' block.
                DevicesCollection dsoundDevices = new DevicesCollection();

                Device tempDevice = null;

                Logger.Write("Preparing to enumerate DirectSound Devices of count: {0}", dsoundDevices.Count);

                foreach (DeviceInformation info in dsoundDevices)
                {
                    Logger.Write("DirectSound Device: {0}, {1}", info.Description, info.DriverGuid);
                    try
                    {
                        tempDevice = new Device(info.DriverGuid);
                        if (device == null)
                            device = tempDevice;
                        Logger.Write("Device caps: {0}", tempDevice.Caps);
                        Logger.Write("Device speaker config: {0}", tempDevice.SpeakerConfig);
                    }
                    catch (Exception dsoundexception)
                    {
                        Logger.Write("Device {0} failed with crash: {1}", info.DriverGuid, dsoundexception);
                    }
                    finally
                    {
                        if (tempDevice != null && tempDevice != device)
                        {
                            tempDevice.Dispose();
                            tempDevice = null;
                        }
                    }
                }
            }

            if (device == null)
                device = new Device();

            Logger.Write("Returning device with caps {0}", device.Caps);

            return device;
        }

        /// <summary>
        /// Moves as many leftover sample bytes into the output as fit, then shifts the remainder to
        /// the front of the sample buffer.
        /// </summary>
        private void FillFromSampleBuffer(byte[] buffer, ref int index)
        {
            int fillSize = buffer.Length - index;
            if (mSampleBufferCount < fillSize)
                fillSize = mSampleBufferCount;

            if (fillSize == 0)
                return;

            if (fillSize < 0)
                throw new ApplicationException(string.Format("fillSize < 0. fillSize: {0}. buffer.Length: {1}. index: {2}. mSampleBufferCount: {3}.", fillSize, buffer.Length, index, mSampleBufferCount));

            Array.Copy(mSampleBuffer, 0, buffer, index, fillSize);
            index += fillSize;

            if (mSampleBufferCount > fillSize)
            {
                int newCount = mSampleBufferCount - fillSize;

                Array.Copy(mSampleBuffer, fillSize, mSampleBuffer, 0, newCount);

                mSampleBufferCount = newCount;
            }
            else
            {
                mSampleBufferCount = 0;
            }

        }

        private void NoteEmptyBuffer()
        {
            if (mPlayingState != PlayingFlags.PlayingEmptyBuffer)
            {
                mPlayingState = PlayingFlags.PlayingEmptyBuffer;
                Logger.Write("Empty buffer");
            }
        }

        /// <summary>
        /// The lock is held only for each dequeue, so Play is never blocked while packets are
        /// sorted. After a flush marker, the rest of the queue in this pass is discarded too.
        /// </summary>
        private void StealPacketsFromQueue()
        {
            bool shouldLoop;
            lock (mPacketQueue)
                shouldLoop = (mPacketQueue.Count != 0);
            bool shouldFlush = false;
            while (shouldLoop)
            {
                Packet packet;

                lock (mPacketQueue)
                {
                    packet = mPacketQueue.Dequeue();
                    shouldLoop = (mPacketQueue.Count != 0);
                }

                if ((packet.Flags & PacketFlags.Flush) != 0)
                {
                    Logger.Write("flushing buffered audio");
                    shouldFlush = true;
                    mPacketList.Clear();
                }

                if (shouldFlush) continue;

                // Packets already past the last played time are dropped; duplicate timestamps keep
                // the first arrival.
                if (packet.Time <= mLastPlayedTime)
                {
                    // drop packet
                    Logger.Write("Rejecting packet {0}", packet.Time);
                }
                else if (!mPacketList.ContainsKey(packet.Time))
                {
                    mPacketList.Add(packet.Time, packet);
                }
            }
        }

        private void RemovePacketsUntilTime(double time)
        {
            while (mPacketList.Count != 0)
            {
                if (mPacketList.Values[0].Time <= time)
                {
                    // drop packet
                    mPacketList.RemoveAt(0);
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Smooths the gap between the oldest packet time and playback time. If playback is behind,
        /// packets up to playback time are dropped; if it is ahead, the state switches to padding.
        /// Returns false only when no packets remain.
        /// </summary>
        private bool EvaluateFirstPacket(double playbackTime, int frames)
        {
            if (mPacketList.Count == 0)
            {
                NoteEmptyBuffer();
                return false;
            }
            mPlayingState = PlayingFlags.Playing;

            var packet = mPacketList.Values[0];

            Logger.Write("First packet has playback time of {0}", packet.Time);
            Logger.Write("We have playback time of {0}", playbackTime);

            if (packet.Time <= mLastPlayedTime)
            {
                mPacketList.RemoveAt(0);
                return EvaluateFirstPacket(playbackTime, frames);
            }

            // Calculate filtered timing difference between playback time and packet time
            double timeDelta = packet.Time - playbackTime;

            double kDecayTime = 2; // seconds

            // decay function
            double decay = Math.Pow(0.5, frames / (kRate * kDecayTime));

            // Filter timeDelta with decay function
            mPacketTimeDelta = decay * mPacketTimeDelta + (1.0 - decay) * timeDelta;

            // if playback time is off because of timestamp jump
            if (mPacketTimeDelta < -kTimeSyncRadius)
            {
                RemovePacketsUntilTime(playbackTime);
                mPacketTimeDelta = 0.0;

                return EvaluateFirstPacket(playbackTime, frames);
            }

            if (mPacketTimeDelta > kTimeSyncRadius)
            {
                Logger.Write("Entering padding state ({0}) > ({1}) (oldest {2}, playing {3})", mPacketTimeDelta, kTimeSyncRadius, packet.Time, playbackTime);
                mPlayingState = PlayingFlags.Padding;
                mPacketTimeDelta = 0;
                return true;
            }

            Logger.Write("Returning playing state");

            return true;
        }

        private void DoFillBuffer(double playbackTime, byte[] fillBuffer, ref int fillBufferIndex)
        {
            if (!EvaluateFirstPacket(playbackTime, fillBuffer.Length / 4))
                return;

            if (mPlayingState == PlayingFlags.Padding)
            {
                double timeDiff = (mPacketList.Values[0].Time - playbackTime);
                // Seconds ahead times 176400 bytes per second. If the gap covers the rest of the
                // output, the whole rest stays silent.
                long bytesDiff = (int)(timeDiff * mBytesPerSec);
                int bytesLeft = fillBuffer.Length - fillBufferIndex;

                Logger.Write("Bytes difference {0}. Bytes left {1}. Time diff {2}", bytesDiff, bytesLeft, timeDiff);

                if (bytesDiff >= bytesLeft)
                {
                    fillBufferIndex += bytesLeft;
                    return;
                }
                else
                {
                    // Make a whole number of frames so we stay aligned
                    int size = ((int)bytesDiff / 4) * 4;
                    fillBufferIndex += size;
                    Logger.Write("padding increased fill buffer index by {0}", size);
                    mPlayingState = PlayingFlags.Playing;
                }
            }

            Logger.Write("Beggining fill");

            while (fillBufferIndex < fillBuffer.Length)
            {
                if (mPacketList.Count == 0)
                {
                    Logger.Write("Empty buffer on DoFillBuffer");

                    NoteEmptyBuffer();

                    // Well packet fell off during synchronization
                    return;
                }

                var packet = mPacketList.Values[0];
                mPacketList.RemoveAt(0);

                // Appends the whole packet even if only part of it fits the output; the surplus
                // remains for the next pass.
                if (packet.Data.Length + mSampleBufferCount > mSampleBuffer.Length)
                    throw new ApplicationException("Sample buffer has run out of room");

                // Add data to end of sample buffer
                Array.Copy(packet.Data, 0, mSampleBuffer, mSampleBufferCount, packet.Data.Length);
                mSampleBufferCount += packet.Data.Length;

                // Advance by space available in output buffer
                FillFromSampleBuffer(fillBuffer, ref fillBufferIndex);

                mLastPlayedTime = packet.Time;
            }
        }

        private void FillBuffer()
        {
            StealPacketsFromQueue();

            int playPos;
            int writePos;
            dsoundBuffer.GetCurrentPosition(out playPos, out writePos);

            // Figure out desired time that first write should take place
            if (mNextWrite < 0)
            {
                // The first write lands 0.2 s (35280 bytes) beyond the write cursor, wrapped
                // around the ring.
                mNextWrite = writePos + (int)(kFillBufferTime * mBytesPerSec);
                while (mNextWrite >= mBufferBytes) { mNextWrite -= mBufferBytes; }
            }

            TimeSpan playPosTime = RtpTiming.Now;

            int timeDiffBytes = mNextWrite - playPos;
            if (timeDiffBytes < 0)
                timeDiffBytes += mBufferBytes;

            // Time the first byte of this write will be heard: now plus the bytes still queued
            // ahead of it, divided by the byte rate.
            TimeSpan playbackTimeSpan = playPosTime + TimeSpan.FromSeconds(timeDiffBytes / mBytesPerSec);
            double playbackTime = playbackTimeSpan.TotalSeconds + mTimeAdjustment;

            Logger.Write("playbackTime: {0} from {1} + {2}", playbackTime, playbackTimeSpan.TotalSeconds, mTimeAdjustment);
            if (playbackTime < 0)
            {
                Logger.Write("Playback time problem. More info: playPos {0}, writePos {1}.", playPos, writePos);
                Logger.Write("playPosTime {0}, diff {1}", playPosTime, timeDiffBytes);
            }

            // 35281 bytes; raised further when the next write is close to the write cursor, then
            // rounded down to whole 4-byte frames.
            int fillSize = (int)(kFillBufferTime * mBytesPerSec) + 1;

            // Make sure the fill buffer will encompass the buffer buffering time for new writes 
            // (That is, don't fill into the output region).
            int mindiff = mNextWrite - writePos;
            if (mindiff < 0)
                mindiff += mBufferBytes;
            if (mindiff >= 0 && mindiff < (int)(kFillBufferTime * mBytesPerSec))
                fillSize += (int)(kFillBufferTime * mBytesPerSec) - mindiff;

            // Make a whole number of frames so we stay aligned
            fillSize = (fillSize / 4) * 4;
            byte[] fillBuffer = new byte[fillSize];
            int fillBufferIndex = 0;

            // Leftover samples from the previous pass go out first, before any new packets.
            FillFromSampleBuffer(fillBuffer, ref fillBufferIndex);

            // playbackTime shouldn't factor in what the buffered data or playback, it's metadata about the most recent
            // data returned by the network.  This is used in writing towards the final audio buffer.

            DoFillBuffer(playbackTime, fillBuffer, ref fillBufferIndex);

            Logger.Write("FillBuffer is {0} and index is {1}", fillBuffer.Length, fillBufferIndex);

            try
            {
                dsoundBuffer.Write(mNextWrite, fillBuffer, LockFlag.None);

                mNextWrite += fillBuffer.Length;
                while (mNextWrite >= mBufferBytes) { mNextWrite -= mBufferBytes; }
            }
            catch (ArgumentException e)
            {
                // for some reason sometimes these exceptions are getting thrown, and I cannot figure out why.
                // Neither play nor write position should be changing as the code is executing, so I cannot find
                // a reason for this exception to be thrown.
                Logger.Write("Exception writing to buffer {0}", e);
                Logger.Write("Values: nextWrite:{0} ", mNextWrite);
                Logger.Write("Buffer stats: P:{0} W:{1}", dsoundBuffer.PlayPosition, dsoundBuffer.WritePosition);
            }
        }

        /// <summary>
        /// A reset or a closed connection ends the loop and signals the stop event that Stop waits
        /// on.
        /// </summary>
        private void AudioRunThread()
        {
            bool connectionOpen = true;

            dsoundBuffer.Play(0, BufferPlayFlags.Looping);
            try
            {
                while (connectionOpen && !mShouldReset)
                {
                    try
                    {
                        mCloseSignaler.WaitForTimeout((int)(kFillBufferTime * 1000));

                        if (mPlaying)
                        {
                            FillBuffer();
                        }
                    }
                    catch (SyncClosedException)
                    {
                        connectionOpen = false;
                    }
                }

                dsoundBuffer.Stop();

                mStopEvent.Set();
            }
            catch (ThreadAbortException)
            {
            }
        }
    }
}
