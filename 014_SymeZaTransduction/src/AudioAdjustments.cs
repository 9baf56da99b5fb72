/*
 * Applies stereo balance and gain in place to split float buffers, with data[0] as left and
 * data[1] as right.
 */
namespace SymeZa.Transduction
{
	public static class AudioAdjustments
	{
		public static void ApplyBalance( float[][] data, float balance )
		{
			float[] left = data[0];
			float[] right = data[1];

			// A negative balance attenuates only the right channel by the squared factor; for
			// example, -0.5 gives 0.5, squared to 0.25. A balance of 0 changes nothing.
			if ( balance < 0 )
			{
				float target = 1.0f + balance;

				target *= target;

				for ( int i = 0; i<right.Length; i++ )
				{
					right[i] *= target;
				}
			}
			else if ( balance > 0 )
			{
				float target = 1.0f - balance;

				target *= target;

				for ( int i = 0; i<left.Length; i++ )
				{
					left[i] *= target;
				}
			}
		}

		public static void ApplyGain( float[][] data, float gain )
		{
			if ( gain == 0 )
				return;

			float[] left = data[0];
			float[] right = data[1];

			// Gain is an offset from unity, so 0.5 multiplies by 1.5. Results are clamped to [-1,
			// 1], and the right channel is walked by the left channel's length.
			float target = gain+1.0f;

			for ( int i = 0; i<left.Length; i++ )
			{
				left[i] *= target;
				if ( left[i] > 1.0f )			left[i] = 1.0f;
				else if ( left[i] < -1.0f )		left[i] = -1.0f;

				right[i] *= target;
				if ( right[i] > 1.0f )			right[i] = 1.0f;
				else if ( right[i] < -1.0f )	right[i] = -1.0f;
			}
		}
	}
}
