/*
 * Tracks peak and RMS levels of interleaved stereo 16-bit audio and lets them fall at a fixed rate
 * for a level meter. ProcessAudio decays the held levels by the time since the last update, then
 * raises them from the new buffer. GetStereoLevel decays the RMS values to the current time,
 * converts them to decibels and then to a 0-to-1 meter value averaged over both channels. Shared
 * fields are touched under lock(this), and sequence numbers let a read that finds no new data
 * store its decay.
 */
using System;
using System.Linq;

using SymeZa.Epidermis;

namespace SymeZa.Transduction
{
	public class MetersNode : AudioNode, IMeterDataProvider
	{
        /// <summary>
        /// Held levels are linear amplitudes, capped at 1.0 when updated from data.
        /// </summary>
        float _maxLeft;
        float _maxRight;
        float _RMSLeft;
        float _RMSRight;

        /// <summary>
        /// Counts processed buffers; GetRMSDecibels compares it with _rmsSeqNumber to see whether
        /// new data arrived since the last read.
        /// </summary>
        int _dataSequenceNumber;
        int _peakSequenceNumber;
        int _rmsSeqNumber;

		/// <summary>
		/// 1/20, which undoes the 20*log10 step in CalcNewLevelValue.
		/// </summary>
		const double kExponent = .05;

		/// <summary>
		/// Floor for levels: anything below it decays straight to 0, and reads clamp to it, so
		/// decibels bottom out at -120.
		/// </summary>
		private const float		kMinSampleValue	= 1e-6f;

		DateTime _processTime;

		public float GetStereoLevel()
		{
			float left, right;
			GetRMSDecibels( out left, out right );

			// Convert dB to metered levels
			float unitLeft = dBToMeteredLevels( left );
			float unitRight = dBToMeteredLevels( right );

			return (unitLeft + unitRight) / 2.0f;
		}

		public MetersNode() : base()
		{
			_dataSequenceNumber	= 1;
			_peakSequenceNumber	= 0;
			_rmsSeqNumber		= 0;

			_processTime = DateTime.Now;
		}

		public void ProcessAudio( short[] data )
		{
			if ( Bypass )		return;

			UpdateMeters( data );
		}



		void UpdateMeters( short[] data )
		{
			TimeSpan elapsed = DateTime.Now - _processTime;

			lock ( this )
			{
				_maxLeft = CalcNewLevelValue( _maxLeft, elapsed );
				_maxRight = CalcNewLevelValue( _maxRight, elapsed );

				_RMSLeft = CalcNewLevelValue( _RMSLeft, elapsed );
				_RMSRight = CalcNewLevelValue( _RMSRight, elapsed );
			}


			float mxValL = 0.0f;
			float mxValR = 0.0f;

			float sumL = 0.0f;
			float sumR = 0.0f;

			// Dividing by 32768 puts samples in [-1, 1). The peak is tracked on squared values,
			// and the square root is taken once after the loop.
			for ( int i=0; i<data.Length/2; i++ )
			{
				float leftSample = data[i*2] / 32768.0f;
				float rightSample = data[i*2+1] / 32768.0f;

				float leftSquaredSample = leftSample * leftSample;
				float rightSquaredSample = rightSample * rightSample;

				sumL += leftSquaredSample;
				sumR += rightSquaredSample;

				mxValL = Math.Max( mxValL, leftSquaredSample );
				mxValR = Math.Max( mxValR, rightSquaredSample );
			}


			lock ( this )
			{
				mxValL = (float)Math.Sqrt( mxValL );
				mxValR = (float)Math.Sqrt( mxValR );

				// New data only raises the held levels; they fall only through decay.
				_maxLeft = Math.Max( _maxLeft, mxValL );
                _maxLeft = Math.Min(_maxLeft, 1.0f);

                _maxRight = Math.Max( _maxRight, mxValR );
                _maxRight = Math.Min(_maxRight, 1.0f);

				// This counts frames with integer division. With fewer than two samples it becomes
				// 1/0, which is infinity, so the RMS turns NaN and CalcNewLevelValue later treats
				// it as 0.
				float totalLengthFloat = 1.0f/( data.Length / 2 );

                _RMSLeft = Math.Min(Math.Max(_RMSLeft, (float)Math.Sqrt( sumL * totalLengthFloat)), 1.0f);

                _RMSRight = Math.Min(Math.Max(_RMSRight, (float)Math.Sqrt( sumR * totalLengthFloat)), 1.0f);
                              

				_dataSequenceNumber++;

				_processTime = DateTime.Now;
			}
		}

		float dBToMeteredLevels( float dB ) 
		{
		  // Convert dB to 33 dB meter as posted to the coreaudio-api list
		  // exp(.044775)=1.04577
		  // db=20*log(Vout/Vin)
		  // 10^(d/20) = 1.04577^(d/10) = (20*log(Vout/Vin))/20 = log(Vout/Vin)
		  // 10^(d/10*log(1.04577)) =Vout/Vin
		  // y = m * 10^(d/10*log(1.04577)) + b
		  // 10^ = exp(log(10))
		  // y = m * exp(log(10) * (d/10) *log(1.04577)) + b;
		  // with m and b selected such that db = 0 => 0 and db = -33 => 1

		  float value = (float)( 1.007570579766528 * Math.Exp( 0.04477564857835981 * dB ) + -0.014587645157888678 );

		  // Worked values: 0 dB gives about 0.993, -33 dB about 0.215, and below about -94.6 dB
		  // the formula goes negative and is clamped to 0.
		  return Math.Max( 0.0f, value );
		}

		private void GetRMSDecibels( out float left, out float right )
		{
			TimeSpan elapsed = DateTime.Now - _processTime;

			lock ( this )
			{
				float outSampleLeft = CalcNewLevelValue( _RMSLeft, elapsed );
				float outSampleRight = CalcNewLevelValue( _RMSRight, elapsed );

				outSampleLeft = Math.Max( outSampleLeft, kMinSampleValue );
				outSampleRight = Math.Max( outSampleRight, kMinSampleValue );

				left = 20.0f * (float)Math.Log10( outSampleLeft );
				right = 20.0f * (float)Math.Log10( outSampleRight );

				// The first read after new data only records the sequence number. A repeated read
				// with no new data stores the decayed values and advances _processTime by the
				// elapsed time, so that decay is not applied again.
				if ( !( _rmsSeqNumber == _dataSequenceNumber ) )
				{
					_rmsSeqNumber = _dataSequenceNumber;
				}
				else
				{
					_RMSLeft = outSampleLeft;
					_RMSRight = outSampleRight;

					_maxLeft = CalcNewLevelValue( _maxLeft, elapsed );
					_maxRight = CalcNewLevelValue( _maxRight, elapsed );

					_processTime += elapsed;
				}
			}
		}

		/// <summary>
		/// Converts to decibels, subtracts 20 dB per elapsed second and converts back; for example,
		/// 0.5 (-6.02 dB) after 0.5 s becomes -16.02 dB, about 0.158. NaN and values below the
		/// floor return 0.
		/// </summary>
		private float CalcNewLevelValue( float value, TimeSpan elapsed )
		{
			if ( Single.IsNaN( value ) )		    value = 0.0f;

			if ( value < kMinSampleValue )			return 0.0f;

			double kDecaysPerSecond = 20.0;

		    double sampleInDB = kDecaysPerSecond * (float)Math.Log10( value );

		    sampleInDB -= kDecaysPerSecond * elapsed.TotalSeconds;

			return (float)Math.Pow( 10.0, sampleInDB * kExponent);
		}
	}
}
