/*
 * Converts 16-bit PCM between short, little-endian byte and float forms, either interleaved or
 * split into two channel arrays. Every split form assumes exactly two channels. The float-to-short
 * conversions clamp each value to [-1, 1] before scaling by 32767, and the cast truncates toward
 * zero, so 0.5 becomes 16383.
 */
namespace SymeZa.Transduction
{
	public static class AudioConversion
	{
		public static float[] ShortToFloatInterleaved( short[] data )
		{
			// Dividing by 32768 maps short.MinValue to exactly -1.0 and short.MaxValue to just
			// under 1.0.
			float convFactor = 1.0f / ( (float)short.MaxValue + 1 );

			float[] converted = new float[data.Length];

			for (int i = 0; i < data.Length; i++)
			{
				float tempData = (float)data[i];
				converted[i] = tempData * convFactor;
			}

			return converted;
		}

		public static float[][] ShortToFloatSplit( short[] data )
		{
			float convFactor = 1.0f / ( (float)short.MaxValue + 1 );

			// Frames are sample pairs, so an odd-length input drops its last sample.
			int numOfFrames = data.Length / 2;
			float[][] converted = new float[][] { new float[numOfFrames], new float[numOfFrames] };

			for (int channel = 0; channel < 2; channel++)
			{
				for (int i = 0; i < numOfFrames; i++)
				{
					float tempData = (float)data[i * 2 + channel];
					converted[channel][i] = tempData * convFactor;
				}
			}

			return converted;
		}

		public static short[] FloatSplitToShortInterleaved( float[][] data )
		{
			int numOfFrames = data[0].Length;
			short[] converted = new short[numOfFrames * 2];

			for (int channel = 0; channel < 2; channel++)
			{
				for (int i = 0; i < numOfFrames; i++)
				{
					float tempData = data[channel][i];
					if (tempData > 1.0f) tempData = 1.0f;
					else if (tempData < -1.0f) tempData = -1.0f;

					converted[i * 2 + channel] = (short)(tempData * (float)short.MaxValue);
				}
			}

			return converted;
		}

		public static short[] FloatToShortInterleaved( float[] data )
		{
			short[] converted = new short[data.Length];

			for ( int i = 0; i<data.Length; i++ )
			{
				float tempData = data[i];
				if ( tempData > 1.0f )		tempData = 1.0f;
				else if ( tempData < -1.0f )	tempData = -1.0f;

				converted[i] = (short)(tempData * (float)short.MaxValue);
			}

			return converted;
		}

		public static float[][] ShortAsByteBufferToFloatBufer( byte[] buffer )
		{
			// This divides by 32767, unlike ShortToFloatSplit, so -32768 maps slightly below -1.0.
			const float convFactor = 1.0f / (float) short.MaxValue;

			// Each frame is four bytes: left low, left high, right low, right high.
			int numOfFrames = buffer.Length / 4;
			float[][] converted = new float[][] {  new float[numOfFrames], new float[numOfFrames] };


			for ( int chan = 0; chan<2; chan++ )
			{
				for ( int i = 0; i<numOfFrames; i++ )
				{
					// The low byte comes first, and the cast to short restores the sign; for
					// example, bytes 0xFF and 0xFF give -1.
					float tempData = (short) ( ( ( buffer[i * 4 + chan * 2 + 1]) << 8 ) | ( buffer[i * 4 + chan * 2] ) );
					converted[chan][i] = tempData * convFactor;
				}
			}

			return converted;
		}

		public static short[] ShortAsByteBufferToShortBuffer( byte[] buffer )
		{
			short[] converted = new short[buffer.Length/2];

			for ( int i = 0; i<converted.Length; i++ )
			{
				// Uses the same little-endian pairing; an odd trailing byte is ignored.
				converted[i] = (short) ( ( buffer[i * 2 + 1]) << 8 | buffer[i * 2] );
			}

			return converted;
		}
	}
}
