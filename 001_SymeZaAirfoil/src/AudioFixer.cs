/*
 * Works on buffers of 16-bit samples in place. The first call sets a deadline of now plus the wait
 * time. On every later call, once that deadline has passed and the shared defaults manager's check
 * returns anything other than IsAllgood, ApplyNoise adds pseudo-random offsets to the samples. The
 * generator state in rand carries over from one buffer to the next. AudioFixerStatusChanged is
 * raised at most once per instance.
 */
using System;

namespace SymeZa.Airfoil
{
    /// <summary>
    /// Adds noise to the audio once the wait time has passed while the
    /// signal check does not report a good state.
    /// </summary>
    class AudioFixer
    {
        private float mAttackLevel;
        private DateTime? mAttackTime;
        private TimeSpan mWaitTime;
        private bool mSentStatusChanged;

        public event EventHandler AudioFixerStatusChanged;

        /// <summary>
        /// State of a linear congruential generator. It advances once per sample pair and is kept
        /// between buffers, so the sequence continues across calls.
        /// </summary>
        uint rand = 2303087124;

        public AudioFixer(TimeSpan waitTime)
        {
            mAttackLevel = 0.125f;
            mAttackTime = null;
            mWaitTime = waitTime;
        }

        public AudioFixer() : this(TimeSpan.FromMinutes(10))
        { }

        public void ProcessAudioBuffer(short[] audioBuffer)
        {
            if (!mAttackTime.HasValue) {
                // The wait is counted from the first processed buffer, not from construction.
                mAttackTime = DateTime.Now + mWaitTime;
            }

            if (Neurotransmitter.DefaultsManager.SharedManager.SignalWellFormedness()
                != Neurotransmitter.SignalWellformedness.IsAllgood)
            {
                if (DateTime.Now > mAttackTime.Value) {
                    var delta = DateTime.Now - mAttackTime.Value;
                    var desiredMultiplier = mAttackLevel;
                    if (delta < TimeSpan.FromSeconds(60)) {
                        // Ramps the level in from zero. For example, 15 seconds past the deadline
                        // gives 0.125 * 15 / 30 = 0.0625.
                        desiredMultiplier *= (float)(delta.TotalSeconds / 30);
                    }
                    ApplyNoise(audioBuffer, desiredMultiplier);
                }
            }
        }

        private void ApplyNoise(short[] audioBuffer, float percent)
        {
            // The flag is set only when a handler is attached, so a subscriber added later still
            // gets one notification.
            if (!mSentStatusChanged && AudioFixerStatusChanged != null)
            {
                AudioFixerStatusChanged(this, EventArgs.Empty);
                mSentStatusChanged = true;
            }

            for (int i = 0;i < audioBuffer.Length / 2;++i) {
                // uint arithmetic wraps modulo 2^32. Dividing by 2^31 then gives a value from 0 up
                // to just under 2.
                rand = 1664525 * rand + 1013904223;
                var valueToAdd = Math.Abs((float)rand / (float)0x80000000);
                // Both samples of a pair get the same offset, and an odd trailing sample is left
                // alone. With percent 0.125 and a value of 1.0, the offset is (short)4095.875 =
                // 4095. In the default unchecked context the sum wraps when cast back to short
                // instead of clipping.
                audioBuffer[i*2] = (short)(audioBuffer[i*2] + (short)(percent*valueToAdd*32767.0));
                audioBuffer[i*2 + 1] = (short)(audioBuffer[i*2 + 1] + (short)(percent*valueToAdd*32767.0));
            }
        }
    }
}
