using System;

namespace SymeZa.AirTunes
{
	internal class AudioResampler
	{
		private short[,] m_hist = new short[2, 3];
		private double m_current;

		private double m_rate;

		private void reset()
		{
			m_current = 0;

			m_hist[0,0] = m_hist[0,1] = 0; m_hist[0,2] = 0;
			m_hist[1,0] = m_hist[1,1] = 0; m_hist[1,2] = 0;
		}

		// Note that rate_in **must** be always the same
		public int resample_i2ch16 (short[] src, double rate_in, short[] dst, double rate_out, int frames_out)
		{
			if (frames_out == 0)
				return 0;

			// reset state machine on dynamic change of input sample rates
			if (rate_in != m_rate)
			{
				m_rate = rate_in;
				reset();
			}

			double ratio = rate_in / rate_out;
			// A 1:1 ratio is interpolated too: at whole positions that gives the samples as they are,
			// and the output stays as far behind the input (the history) as at any other ratio, so a
			// change of ratio makes no jump.
			int frames_in = frames_in_cnt(rate_in, rate_out, frames_out);
			double current = resample_i2ch16_priv(src, dst, ratio, frames_out);
			// m_current is kept relative to the start of the next input buffer: the read
			// position minus the frames consumed here, e.g. 10.3 - 10 = 0.3.
			m_current = current - frames_in;
			
			// store last samples in hist buffer
			int pos = frames_in * 2;
			// The last three stereo frames of the input are kept for the next call's
			// interpolation. With fewer than three input frames, older history entries shift down
			// to fill the gap.
			switch (frames_in)
			{
			case 1:
				m_hist[0,0] = m_hist[0,1];
				m_hist[0,1] = m_hist[0,2];
				m_hist[0,2] = src[pos-2];
				m_hist[1,0] = m_hist[1,1];
				m_hist[1,1] = m_hist[1,2];
				m_hist[1,2] = src[pos-1];
				break;
			case 2:
				m_hist[0,0] = m_hist[0,2];
				m_hist[0,1] = src[pos-4];
				m_hist[0,2] = src[pos-2];
				m_hist[1,0] = m_hist[1,2];
				m_hist[1,1] = src[pos-3];
				m_hist[1,2] = src[pos-1];
				break;
			default :
				m_hist[0,0] = src[pos-6];
				m_hist[0,1] = src[pos-4];
				m_hist[0,2] = src[pos-2];
				m_hist[1,0] = src[pos-5];
				m_hist[1,1] = src[pos-3];
				m_hist[1,2] = src[pos-1];
				break;
			}

			return frames_out;
		}

		public int frames_in_cnt(double rate_in, double rate_out, int frames_out)
		{
			if (frames_out == 0)
				return 0;

			double current = (rate_in == m_rate) ? m_current : 0;

			double ratio = rate_in / rate_out;
			// Input frames needed = ceil(carry + frames_out * ratio), e.g. carry 0.5, 100 frames
			// at 44100/48000 -> ceil(92.375) = 93.
			return (int)Math.Ceiling(current + frames_out * ratio);
		}

		public int frames_out_cnt(double rate_in, double rate_out, int frames_in)
		{
			if (frames_in == 0)
				return 0;

			double current = (rate_in == m_rate) ? m_current : 0;

			double ratio = rate_in / rate_out;
			int frames_out = (int)Math.Ceiling((frames_in - current) / ratio);
			if (frames_out <= 0)
			   return 0;

			// The ceiling estimate can overshoot by rounding, so it steps down until the required
			// input fits within frames_in.
			while (frames_out > 0 && frames_in_cnt(rate_in, rate_out, frames_out) > frames_in)
				--frames_out;

			return frames_out;
		}

		
		private short DoubleToInt16(double val)
		{
			// The cast truncates toward zero before clipping to the 16-bit range.
			int n = (int)val;

			// Clip result
			if (n > 32767)
				return 32767;

			if (n < -32768)
				return -32768;


			return (short)n;
		}
		
		private double resample_i2ch16_priv (short[] src, short[] dst, double increment, int frames_out)
		{
			double time_0 = m_current;
			double time_1 = m_current;
			int cnt = 0;
			int dst_pos = 0;

			if (frames_out == 0)
				return time_0;

			// process output cnt at start with edge protections
			do {
				short x0, x1, x2, x3;
				int s_hist;
				int pos = (int)Math.Floor(time_0);		// position in input buffer

				if (pos < 0)
					pos = 0;

				pos *= 2;

				// Only output times whose index stays inside the three history frames need the
				// edge handling; later times go to the plain loop below.
				if (pos > 5)
					break;

				// Calculate position in input buffer to get last samples
				++cnt;
				// this is the interpolation fraction
				double frac = time_0 - Math.Max(Math.Floor(time_0), 0);
				double frac2 = frac * frac;
				double alpha = frac * (1.0f / 6.0f);
				double beta = frac2 * 0.5f;
				double alpha3 = alpha * frac2;

				switch (pos/2)
				{
				case 0:
					x0 = m_hist[0,0]; x1 = m_hist[0,1]; x2 = m_hist[0,2];
					break;
				case 1:
					x0 = m_hist[0,1]; x1 = m_hist[0,2]; x2 = src[pos-2];
					break;
				case 2:
					x0 = m_hist[0,2]; x1 = src[pos-4]; x2 = src[pos-2];
					break;
				default:
					x0 = src[pos-6]; x1 = src[pos-4]; x2 = src[pos-2];
					break;
				}
				// Four points, three before the read position and the one at it, feed a cubic
				// interpolation with fraction frac.
				x3 = src[pos]; // 4 points to interpolate

				// find channel 0 interpolated output
				s_hist = x1 - x2;
				double value = x1 + alpha * (3.0f * (x2-s_hist) - 2.0f * x0 - x3) + beta * (x0 - x1 - s_hist) + alpha3 * (3.0f * s_hist + x3 - x0);
				dst[dst_pos] = DoubleToInt16(value);

				switch (pos/2)
				{
				case 0:
					x0 = m_hist[1,0]; x1 = m_hist[1,1]; x2 = m_hist[1,2];
					break;
				case 1:
					x0 = m_hist[1,1]; x1 = m_hist[1,2]; x2 = src[pos-1];
					break;
				case 2:
					x0 = m_hist[1,2]; x1 = src[pos-3]; x2 = src[pos-1];
					break;
				default:
					x0 = src[pos-5]; x1 = src[pos-3]; x2 = src[pos-1];
					break;
				}
				x3 = src[pos+1]; // 4 points to interpolate

				// find channel 1 interpolated output
				s_hist = x1 - x2;
				value = x1 + alpha * (3.0f * (x2-s_hist) - 2.0f * x0 - x3) + beta * (x0 - x1 - s_hist) + alpha3 * (3.0f * s_hist + x3 - x0);
				dst[dst_pos+1] = DoubleToInt16(value);
				
				dst_pos += 2;

				// Times are computed as start + increment * count rather than accumulated, so
				// rounding error does not build up across the buffer.
				time_0 = time_1 + increment * cnt; //time of next sample
			} while (--frames_out > 0);

			if (frames_out == 0)
			{
				return time_0;
			}

			// process along the way without edge cases
			do {
				int pos = (int)Math.Floor(time_0);		// position in input buffer
				if (pos < 0)
					pos = 0;

				pos *= 2;

				++cnt;

				// this is the interpolation fraction
				double frac = time_0 - Math.Floor(time_0);
				double frac2 = frac * frac;
				double alpha = frac * (1.0f / 6.0f);
				double beta = frac2 * 0.5f;
				double alpha3 = alpha * frac2;

				// find channel 0 interpolated output
				short x0 = src[pos-6]; // current - 3idx
				short x1 = src[pos-4]; // current - 2idx
				short x2 = src[pos-2]; // current - 1idx
				short x3 = src[pos]; // 4 points to interpolate

				int s_hist = x1 - x2;
				double value = x1 + alpha * (3.0f * (x2-s_hist) - 2.0f * x0 - x3) + beta * (x0 - x1 - s_hist) + alpha3 * (3.0f * s_hist + x3 - x0);
				dst[dst_pos] = DoubleToInt16(value);

				// find channel 1 interpolated output
				x0 = src[pos-5];
				x1 = src[pos-3];
				x2 = src[pos-1];
				x3 = src[pos+1]; // 4 points to interpolate

				s_hist = x1 - x2;
				value = x1 + alpha * (3.0f * (x2-s_hist) - 2.0f * x0 - x3) + beta * (x0 - x1 - s_hist) + alpha3 * (3.0f * s_hist + x3 - x0);
				dst[dst_pos+1] = DoubleToInt16(value);
				
				dst_pos += 2;

				time_0 = time_1 + increment * cnt; //time of next sample
			} while (--frames_out > 0);

			return time_0;
		}
	}
}
