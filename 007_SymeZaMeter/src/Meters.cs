/*
 * Turns blocks of interleaved 16-bit stereo PCM bytes into a per-bin decibel spectrum with peak
 * hold and time-based decay, for display as meter levels. ProcessAudio_16b2ch mixes each frame to
 * mono, collects samples in a half-overlapping buffer twice the meter width, runs a Hann-windowed
 * FFT for each full buffer and averages the power over the call before storing it in mSpectrum.
 * The getters leave mSpectrum unchanged and decay it on the fly by the time since the last
 * processing. They then map it to linear 0..1 levels or to log-spaced bands. The constructor runs
 * Reset to set the empty state.
 */
using System;

namespace SymeZa.Meter
{
    public class Meters // 1 audio unit -> 1 meter
    {
        /// <summary>
        /// Power floor of -80 dB. Any averaged bin power below it is stored as -120 dB, so stored
        /// levels are either -120 or between -80 and 0 dB.
        /// </summary>
        private const double kMinPowerValue = 1.0E-8;

        private int mWidth;
        /// <summary>
        /// FFT length, twice the number of output bins.
        /// </summary>
        private int mWidth2;
        /// <summary>
        /// Held level of each bin in dB, as of the last completed ProcessAudio_16b2ch call.
        /// </summary>
        private float[] mSpectrum;
        private float[] mHannWindow;
        /// <summary>
        /// Sliding window of mono samples. After each FFT its second half moves to the front,
        /// giving 50% overlap between FFTs.
        /// </summary>
        private float[] mAccBuffer;
        /// <summary>
        /// Number of valid samples at the front of mAccBuffer, from 0 to mWidth2.
        /// </summary>
        private int    mAccBufferUsed;
        private int    mSseqno;
        /// <summary>
        /// Counts completed processing calls; a getter copies it into mSseqno when the two differ.
        /// </summary>
        private int    mDSeqno;
        /// <summary>
        /// Time of the last spectrum update. Reset sets it to DateTime.MinValue, so the first decay
        /// uses a huge elapsed time.
        /// </summary>
        private DateTime mProcTime;

        // Initialize with fft size (a power of 2).
        public Meters(int width)
        {
            // The range bounds the buffer sizes. The FFT length is 64 to 4096, so the integer
            // fftSize / 4 in the scale factor is never zero.
            if (width < 32 || width > 2048)
            {
                throw new ArgumentOutOfRangeException("width", width, "width is less than 32 or greater than 2048");
            }
            // A power of two has a single set bit, so clearing the lowest one leaves zero. For 48,
            // 48 & 47 = 32, so 48 is rejected.
            if ((width & (width - 1)) != 0)
            {
                throw new ArgumentException("width must be a power of 2", "width");
            }

            mWidth = width;
            mWidth2 = width * 2;
            mSpectrum = new float[mWidth];
            mHannWindow = new float[mWidth2];
            mAccBuffer = new float[mWidth2];
            // The window has the FFT length, mWidth2, not the meter width.
            GenerateScaledHannWindow(mHannWindow);
            Reset();
        }

        public Meters() : this(32)
        {
        }

        // readonly property
        public int Width
        {
            get
            {
                return mWidth;
            }
        }

        private void GenerateScaledHannWindow(float[] window)
        {
            for (int i = 0; i < window.Length; i++)
            {
                // Symmetric Hann window, zero at both ends and near 1 at the centre.
                window[i] = (float)(0.5 * (1.0 - Math.Cos(2.0 * Math.PI * i / (window.Length - 1))));
            }
        }

        private float CalcNewSpectrum_dB(float dB, TimeSpan elapsed)
        {
            // Levels already at the floor stay there; anything else falls without limit, and
            // callers clamp the result.
            if (dB < -120)
            {
                return -120;
            }
            double kFallPerSec = 20;
            // With 20 dB per second, a bin at -40 dB read 0.5 s after processing gives -50 dB.
            return (float)(dB - kFallPerSec * elapsed.TotalSeconds);
        }

        // The Nyquist parameter with the input data provides the FFT size
        // to the Exocortex FFT.  The bins provided are summed so the result
        // can be thought of as the power values for a FFT size twice the
        // Nyquist parameter.
        private void FFTPowerSpectraSummed(float[] data, int fftSize, float[] powerSpectra)
        {
            float[] z = new float[fftSize * 2];
            float kScale = 1.0f / (fftSize / 4);

            for (int i = 0; i < fftSize; i++)
            {
                // Windowed samples go into the even slots and the odd slots stay zero. After the
                // transform the pairs are read back as real and imaginary parts.
                z[i * 2] = data[i] * mHannWindow[i];
            }

            Exocortex.DSP.Fourier.RFFT(z, fftSize * 2, Exocortex.DSP.FourierDirection.Forward);

            // Bins 1 through fftSize/2 - 1 fit the mWidth-long output. For width 32 that is bins
            // 1..31 of a 64-point FFT, scaled by 1/16. Each bin's power is capped at 1.0 before
            // being added.
            for (int i = 1; i < fftSize / 2; i++)
            {
                float real = z[i * 2] * kScale;
                float imag = z[i * 2 + 1] * kScale;
                float val = real * real + imag * imag;

                powerSpectra[i] += Math.Min(val, 1.0f);
            }

            // The DC term is halved and stored in bin 0.
            float dcReal = z[0] * kScale * 0.5f;
            float dc = dcReal * dcReal;
            powerSpectra[0] += Math.Min(dc, 1.0f);
        }

        private float ComputeAverage(float[] spectrum, int bin, int bin_next)
        {
            // The range is inclusive. For bin 3 and bin_next 5 the average covers bins 3, 4 and 5;
            // a single bin is returned as is.
            int addbins = bin_next - bin + 1;
            float v = 0.0f;
            if (addbins < 2)
            {
                return spectrum[bin];
            }

            for (int i = 0; i < addbins; i++)
            {
                v += spectrum[bin + i];
            }
            return v / addbins;
        }

        public float[] GetSpectrumMetered()
        {
            float[] retval;
            float[] copied;

            DateTime procTime = DateTime.Now;
            TimeSpan elapsed = procTime - mProcTime;

            retval = new float[mWidth];
            copied = new float[mWidth];

            // Decay is worked out from the time since the last processing. The decayed values are
            // not written back, so repeated reads between audio blocks keep decaying from the same
            // stored level.
            for (int i = 0; i < mWidth; i++)
            {
                copied[i] = CalcNewSpectrum_dB(mSpectrum[i], elapsed);
                // Maps -80..0 dB linearly to 0..1 and clamps below at 0. For example, -40 dB gives
                // 0.5 and 0 dB gives 1.0.
                retval[i] = Math.Max((copied[i] + 80) * 0.0125f, 0);
            }

            if (mSseqno != mDSeqno)
            {
                mSseqno = mDSeqno;
            }
            else
            {
                Array.Copy(mSpectrum, copied, mWidth);
            }

            return retval;
        }

        public float[] GetSpectrumDecibels()
        {
            float[] retval;
            float[] copied;

            DateTime procTime = DateTime.Now;
            TimeSpan elapsed = procTime - mProcTime;

            retval = new float[mWidth];
            copied = new float[mWidth];

            for (int i = 0; i < mWidth; i++)
            {
                // Same time-based decay as GetSpectrumMetered, but the result stays in dB.
                copied[i] = CalcNewSpectrum_dB(mSpectrum[i], elapsed);
                retval[i] = copied[i];
            }

            if (mSseqno != mDSeqno)
            {
                mSseqno = mDSeqno;
            }
            else
            {
                Array.Copy(mSpectrum, copied, mWidth);
            }

            return retval;
        }

        public float[] GetLogSpectrum(int width)
        {
            try 
            {
                int height = mWidth;
                if (width > mWidth)
                {
                    throw new ArgumentOutOfRangeException("width", width, "exceeds meter width");
                }

                float[] spectrumDb = GetSpectrumDecibels();
                // b is height raised to 1/width, so b to the power width reaches height. For
                // height 32 and width 5, b is about 2, and band 2 averages source bins from about
                // 4 to about 8. Truncation can move an edge by one.
                float b = (float)Math.Pow(10.0, Math.Log10(height) / width);
                float[] result = new float[width];

                result[0] = spectrumDb[0];
                for (int i = 1; i < width; i++)
                {
                    float f = (float)Math.Pow(b, i);
                    float fnext = (float)Math.Pow(b, i + 1);

                    int bin = (int)f;
                    int bin_next = (int)fnext;

                    // Upper edges past the last source bin are clamped, so the top band ends at
                    // bin height - 1.
                    if (bin >= height)
                    {
                        bin = height - 1;
                    }
                    if (bin_next >= height)
                    {
                        bin_next = height - 1;
                    }

                    result[i] = ComputeAverage(spectrumDb, bin, bin_next);
                }

                for (int i = 0; i < width; i++)
                {
                    result[i] = Math.Max((result[i] + 80) * 0.0125f, 0);
                }

                return result;
            }
            catch (Exception e)
            {
                // Any failure, including the width check above or a width of zero (result[0] has
                // no element), is written to the console and ends in an empty array.
                Console.WriteLine("Exception Here: {0}", e);
            }
            return new float[0];
        }

        private void LeftRightFromData(byte[] data, int dataOffset, out short left, out short right)
        {
            // Each frame is 4 bytes: little-endian left then right, both signed 16-bit.
            left    = (short)(data[dataOffset * 4] | (data[dataOffset * 4 + 1] << 8));
            right   = (short)(data[dataOffset * 4 + 2] | (data[dataOffset * 4 + 3] << 8));
        }

        private float SingleFloatFromAudioData_16b2ch(byte[] data, int dataOffset)
        {
            short l, r;

            // dataOffset counts frames. Byte indices past the end are clamped to the last byte, so
            // a partial trailing frame repeats that byte.
            int idx0 = Math.Min(dataOffset * 4, data.Length - 1);
            int idx1 = Math.Min(dataOffset * 4 + 1, data.Length - 1);
            int idx2 = Math.Min(dataOffset * 4 + 2, data.Length - 1);
            int idx3 = Math.Min(dataOffset * 4 + 3, data.Length - 1);

            // We know 16b2ch, just hard code our little endian integer reading code.
            l = (short)(data[idx0] | (data[idx1] << 8));
            r = (short)(data[idx2] | (data[idx3] << 8));

            // Sums both channels and scales to about -1..1. For example, l = r = 16384 gives 32768
            // / 65534 ≈ 0.5.
            return (l + r) * (1.0f / 65534.0f);
        }

        // inputData - Signed Interleaved 16 bit 2 channel data
        public void ProcessAudio_16b2ch(byte[] data)
        {
            // Process only half of the input data each time so our power
            // spectrum covers the order described by the input data but
            // our FFT is twice the order given. 

            int width2 = mWidth2;
            DateTime procTime;
            float[] accSpectrum;
            int farBufSize;

            procTime = DateTime.Now;
            // Power sums start at zero each call, so a call averages only its own FFTs.
            accSpectrum = new float[width2 / 2];

            farBufSize = data.Length / 4;

            if (farBufSize == 0)
            {
                return;
            }

            int dataOffset = 0;

            // Attempt to fill buffer
            if (mAccBufferUsed < width2)
            {
                int samplesToCopy;
                int cpyOffset;

                // Frames go to the buffer first, up to mWidth2 samples. Any still-missing samples
                // wait for a later call.
                samplesToCopy = Math.Min((width2 - mAccBufferUsed), farBufSize);
                cpyOffset = mAccBufferUsed;

                for (int i = 0; i < samplesToCopy; i++)
                {
                    mAccBuffer[cpyOffset + i] = SingleFloatFromAudioData_16b2ch(data, dataOffset);
                    dataOffset++;
                }

                mAccBufferUsed += samplesToCopy;
                farBufSize -= samplesToCopy;
            }

            // If there is not enough data to fully fill the buffer
            // then just return - the remaining samples are kept
            // for the next call.
            if (mAccBufferUsed < width2)
            {
                return;
            }

            // Account for the samples already held in the accumulation buffer.
            int calcFarBufSize = farBufSize + mAccBufferUsed;
            // Counts the full buffer plus each further half buffer of frames. For width 32,
            // starting empty with 100 frames: 64 fill the buffer, 36 remain, accumCount = 100 / 32
            // - 1 = 2.
            int accumCount = calcFarBufSize / (width2 / 2) - 1;
            if (accumCount <= 0)
            {
                return;
            }

            int fftAccumCount = accumCount;
            while (true)
            {
                // In that example the first FFT covers frames 0–63 and the second frames 32–95
                // after 32 more are read.
                FFTPowerSpectraSummed(mAccBuffer, width2, accSpectrum);

                // Shift data - move the second half of the buffer to the
                // front so the next round only needs to fill the other half.

                Array.Copy(mAccBuffer, width2 / 2, mAccBuffer, 0, width2 / 2);
                mAccBufferUsed = width2 / 2;

                fftAccumCount--;
                if (fftAccumCount == 0)
                {
                    break;
                }

                // Each later FFT needs only half a buffer of new frames after the shift.
                int cpyOffset = (width2 / 2);

                for (int j = 0; j < width2 / 2; j++)
                {
                    mAccBuffer[cpyOffset + j] = SingleFloatFromAudioData_16b2ch(data, dataOffset);
                    dataOffset++;
                }
                mAccBufferUsed = width2;

                farBufSize -= width2 / 2;
            }

            // Consume last data into buffer - to be used next time.
            int accBufCopyOffset = width2 / 2;
            // Leftover frames are fewer than half a buffer (frames 96–99 in the example), so they
            // fit behind the kept half.
            for (int i = 0; i < farBufSize; i++)
            {
                mAccBuffer[accBufCopyOffset + i] = SingleFloatFromAudioData_16b2ch(data, dataOffset);
                dataOffset++;
            }
            mAccBufferUsed += farBufSize;

            TimeSpan elapsed = procTime - mProcTime;

            // Transform raw power spectral numbers into log power spectral numbers.
            for (int i = 0; i < width2 / 2; i++)
            {
                // Averages over the FFTs of this call. For example, a mean power of 0.01 gives -20
                // dB; values above 1.0 are capped at 0 dB.
                float powerVal = accSpectrum[i] / accumCount; 
                float levelDb;
                
                if (powerVal < kMinPowerValue)
                {
                    levelDb = -120;
                }
                else
                {
                    levelDb = Math.Min((10.0f * (float)Math.Log10(powerVal)), 0.0f);
                }

                // Peak hold: a bin rises at once to a louder level but falls only by the decay
                // since the last update.
                mSpectrum[i] = Math.Max(CalcNewSpectrum_dB(mSpectrum[i], elapsed), levelDb);
            }

            // The timestamp is taken after processing, and readers decay from it.
            mProcTime = DateTime.Now;
            mDSeqno++;
        }

        public void Reset()
        {
            // Sets every bin to the -120 dB floor and drops buffered samples; the sequence
            // counters are left unchanged.
            for (int i = 0; i < mWidth; i++)
            {
                mSpectrum[i] = -120;
            }
            mAccBufferUsed = 0;
            mProcTime = DateTime.MinValue;
        }
    }
}
