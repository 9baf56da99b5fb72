// Stand-in for the Exocortex.DSP FFT library, which no package registry serves: the one member its caller, 007's
// Meters, uses, handing the transform on to FftSharp. FourierDirection moved here from Meters.cs, where the first
// commit declared it.
using System.Numerics;

namespace Exocortex.DSP
{
    public enum FourierDirection
    {
        /// <summary>
        /// The forward signal direction (i.e. the time domain signal (input) to frequency domain signal (output) direction).
        /// </summary>
        Forward = 1,

        /// <summary>
        /// The backward signal direction (i.e. the frequency domain signal (input) to time domain signal (output) direction).
        /// </summary>
        Backward = -1
    }

    public static class Fourier
    {
        /// <summary>
        /// In-place forward transform of length real samples (a power of two), packed as length floats:
        /// data[0] is the DC term, data[1] the Nyquist term, and bin k (0 &lt; k &lt; length/2) is data[2k] (real),
        /// data[2k+1] (imaginary).
        /// </summary>
        public static void RFFT(float[] data, int length, FourierDirection direction)
        {
            if (direction != FourierDirection.Forward)
            {
                throw new System.NotSupportedException("only the forward transform is stood in for");
            }

            double[] samples = new double[length];
            for (int i = 0; i < length; i++)
            {
                samples[i] = data[i];
            }

            Complex[] bins = FftSharp.FFT.ForwardReal(samples);

            data[0] = (float)bins[0].Real;
            data[1] = (float)bins[length / 2].Real;
            for (int k = 1; k < length / 2; k++)
            {
                data[2 * k] = (float)bins[k].Real;
                data[2 * k + 1] = (float)bins[k].Imaginary;
            }
        }
    }
}
