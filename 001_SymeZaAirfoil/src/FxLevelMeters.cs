/*
 * Measures stereo peak and RMS levels of interleaved 16-bit audio blocks for level meters, with
 * levels falling at a fixed dB rate over time. Process decays the stored levels, measures the new
 * block and keeps the larger value. The readers decay again by the time since the last update,
 * convert to decibels and, in the Metered variants, to a meter scale. A shared data sequence
 * number tells each reader whether audio arrived since its previous read.
 */
using System;
using System.Linq;

namespace SymeZa.Airfoil
{
    class FxLevelMeters
    {
        DateTime mProcTime = DateTime.Now;
        DateTime mPeakTime = DateTime.Now;

        float mMaxL;                    //  PEAK VALUES
        float mMaxR;
        float mRMSL;                    //  RMS VALUES
        float mRMSR;
        
        int mDSeqNo;                    //  DATA SEQUENCE NUMBER
        int mPSeqNo;                    //  PEAK VALUES SEQUENCE NUMBER
        int mRSeqNo;                    //  RMS VALUES SEQUENCE NUMBER

        internal FxLevelMeters()
        {
            Reset();
        }

        internal void Reset()
        {
            mMaxL = mMaxR = 0.0f;
            mRMSL = mRMSR = 0.0f;
            // Data starts at 1 and readers at 0, so the first read after a reset only records the
            // number and does not write back a decayed level.
            mDSeqNo = 1;
            mPSeqNo = 0;
            mRSeqNo = 0;
            mProcTime = DateTime.Now;
            mPeakTime = mProcTime;
        }

        /// <summary>
        /// Expects interleaved stereo, with left samples at even indexes and right samples at odd
        /// ones; an odd last sample is ignored. A quieter block lets the decayed level stand, while
        /// a louder one raises it.
        /// </summary>
        internal void Process(short[] data)
        {
            TimeSpan elapsed = DateTime.Now - mProcTime;
            TimeSpan peakElapsed = DateTime.Now - mPeakTime;
            
            lock (this)
            {
                mMaxL = CalcNewLevelValue(mMaxL, peakElapsed);
                mMaxR = CalcNewLevelValue(mMaxR, peakElapsed);
                mRMSL = CalcNewLevelValue(mRMSL, elapsed);
                mRMSR = CalcNewLevelValue(mRMSR, elapsed);
            }

            float driveMaxL = 0;
            float driveMaxR = 0;
            float driveRMSL = 0;
            float driveRMSR = 0;

            for (int i = 0; i < data.Length / 2; i++)
            {
                // Dividing by 32768 maps -32768..32767 onto -1.0 up to just below 1.0.
                float sampleL = data[i * 2 + 0] / 32768f;
                float sampleR = data[i * 2 + 1] / 32768f;
                
                float sampleLSquared = sampleL * sampleL;
                float sampleRSquared = sampleR * sampleR;

                driveRMSL += sampleLSquared;
                driveRMSR += sampleRSquared;

                // Keeping the largest square and taking its root afterwards gives the block's
                // largest absolute sample.
                driveMaxL = Math.Max(driveMaxL, sampleLSquared);
                driveMaxR = Math.Max(driveMaxR, sampleRSquared);
            }

            driveMaxL = (float)Math.Sqrt(driveMaxL);
            driveMaxR = (float)Math.Sqrt(driveMaxR);

            lock (this)
            {
                //  PEAK LIMITING
                mMaxL = Math.Max(mMaxL, driveMaxL);
                mMaxL = Math.Min(mMaxL, 1.0f);
                mMaxR = Math.Max(mMaxR, driveMaxR);
                mMaxR = Math.Min(mMaxR, 1.0f);

                float inv_size = ( 1.0f / (data.Length / 2) );
                // RMS is the root of the mean square over the sample pairs; a block of constant
                // full-scale samples gives 1.0.
                mRMSL = Math.Min(Math.Max(mRMSL, (float)Math.Sqrt( driveRMSL * inv_size )), 1.0f);
                mRMSR = Math.Min(Math.Max(mRMSR, (float)Math.Sqrt( driveRMSR * inv_size )), 1.0f);
                
                mDSeqNo += 1;

                mProcTime = DateTime.Now;
                mPeakTime = mProcTime;
            }
        }

        internal void GetPeakDecibels(out float left, out float right)
        {
            TimeSpan elapsed = DateTime.Now - mPeakTime;
            
            lock (this)
            {
                float maxL = CalcNewLevelValue(mMaxL, elapsed);
                float maxR = CalcNewLevelValue(mMaxR, elapsed);

                // The 0.000001 floor keeps Log10 away from zero and bottoms the result at -120 dB.
                maxL = Math.Max(maxL, kMinSampleValue);
                maxR = Math.Max(maxR, kMinSampleValue);

                left = 20 * (float)Math.Log10(maxL);
                right = 20 * (float)Math.Log10(maxR);

                // If Process ran since the last read, only the number is recorded. Otherwise the
                // decayed value is written back and the peak time is advanced by the elapsed span,
                // so the next read does not decay the same time again.
                if (mPSeqNo != mDSeqNo)
                {
                    mPSeqNo = mDSeqNo;
                }
                else
                {
                    mMaxL = maxL;
                    mMaxR = maxR;
                    mPeakTime += elapsed;
                }
            }
        }

        internal void GetRMSDecibels(out float left, out float right)
        {
            TimeSpan elapsed = DateTime.Now - mProcTime;
            
            lock (this)
            {
                float rmsL = CalcNewLevelValue(mRMSL, elapsed);
                float rmsR = CalcNewLevelValue(mRMSR, elapsed);

                rmsL = Math.Max(rmsL, kMinSampleValue);
                rmsR = Math.Max(rmsR, kMinSampleValue);

                left = 20 * (float)Math.Log10(rmsL);
                right = 20 * (float)Math.Log10(rmsR);

                if (mRSeqNo != mDSeqNo)
                {
                    mRSeqNo = mDSeqNo;
                }
                else
                {
                    mRMSL = rmsL;
                    mRMSR = rmsR;
                    mProcTime += elapsed;
                }
            }
        }
        
        internal void GetPeakMetered(out float left, out float right)
        {
            float leftdB;
            float rightdB;
            GetPeakDecibels(out leftdB, out rightdB);

            left = dBToMeteredLevels(leftdB);
            right = dBToMeteredLevels(rightdB);
        }

        internal void GetRMSMetered(out float left, out float right)
        {
            float leftdB;
            float rightdB;
            GetRMSDecibels(out leftdB, out rightdB);

            left = dBToMeteredLevels(leftdB);
            right = dBToMeteredLevels(rightdB);
        }

        /// <summary>
        /// Maps dB onto an exponential meter curve clamped at 0: 0 dB gives about 1.00757 - 0.01459
        /// = 0.993, and -120 dB gives about -0.010, which is returned as 0.
        /// </summary>
        private static float dBToMeteredLevels(float dB)
        {
            const double A = 1.007570579766528;
            const double B = 0.04477564857835981;
            const double C = -0.014587645157888678;

            var metered = (float)(A * Math.Exp(B * dB) + C);
            return Math.Max(0f, metered);
        }

        const float kMinSampleValue = 0.000001f;
        const float kDecayLevelPerSecond = 20.0f;

        /// <summary>
        /// Converts the level to dB, subtracts 20 dB per elapsed second and converts back; 1.0 (0
        /// dB) after 0.5 s becomes -10 dB, about 0.316. Levels under 0.000001 return 0.
        /// </summary>
        private float CalcNewLevelValue(float value, TimeSpan elapsed)
        {
            if (value < kMinSampleValue)
            {
                return 0.0f;
            }

            double  dB = 20 * (float)Math.Log10(value);
            double  decayPerSecond = kDecayLevelPerSecond;

            dB -= decayPerSecond * elapsed.TotalSeconds;

            return (float)Math.Pow(10, dB * 0.05);
        }
    }
}
