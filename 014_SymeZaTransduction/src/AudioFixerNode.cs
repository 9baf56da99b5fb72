/*
 * Once a set number of minutes has passed since the last reset, adds pseudo-random non-negative
 * noise to interleaved stereo short buffers. ProcessAudio sets the trigger time on reset, raises
 * Triggered when that time is reached and scales the noise by time since the trigger. ApplyNoise
 * draws the values from a linear congruential state kept in rand across calls.
 */
using System;

namespace SymeZa.Transduction
{
	public class AudioFixerNode : AudioNode
	{
		private bool	_triggered;
		public bool Triggered
		{
			get { return _triggered; }
			set { _triggered = value; NotifyPropertyChanged( "Triggered" ); }
		}

		private DateTime	_startTime;
		private float		_attackLevel;

		private float	_timeLimit;
		public float TimeLimit
		{
			get { return _timeLimit; }
			// Changing the limit clears the trigger but does not move the trigger time. Only a
			// reset through WasReset recomputes that time, on the next ProcessAudio.
			set { _timeLimit = value; Triggered = false; NotifyPropertyChanged( "TimeLimit" ); }
		}

		private bool	_wasReset;
		public bool WasReset
		{
			get { return _wasReset; }
			set { _wasReset = value; Triggered = false; NotifyPropertyChanged( "WasReset" ); }
		}

		uint rand = 2303087124;

		public AudioFixerNode()
		{
			_startTime = DateTime.Now;
			_attackLevel = 0.125f;
			// Makes the first ProcessAudio call compute the trigger time from TimeLimit.
			_wasReset = true;
		}

		public void ProcessAudio( short[] data )
		{
			if ( Bypass )		return;

			if ( WasReset )
			{
				WasReset = false;
				_startTime = DateTime.Now.AddMinutes( TimeLimit );
			}

			DateTime now = DateTime.Now;
			if ( !Triggered && now >= _startTime )
				Triggered = true;

			if ( Triggered )
			{
				float amount = _attackLevel;
				double seconds = now.Subtract( _startTime ).TotalSeconds;

				// 15 s after the trigger the amount is 0.0625, at 30 s it is 0.125, and just
				// before 60 s it nears 0.25. From 60 s on it stays at 0.125.
				if ( seconds < 60 )
					amount = amount * (float)( seconds / 30.0 );

				ApplyNoise( data, amount );
			}
		}

		private void ApplyNoise( short[] audioBuffer, float percent )
		{
			for ( int i = 0; i<audioBuffer.Length / 2; i++ )
			{
				// Advances the 32-bit state; uint arithmetic wraps modulo 2^32.
				rand = 1664525 * rand + 1013904223;

				// rand / 2^31 lies in [0, 2), so the same non-negative offset is added to both
				// channels of a frame.
				float random = Math.Abs( (float) rand / 2147483648.0f );
				audioBuffer[i * 2] = (short)( audioBuffer[i * 2] + (short)( percent * random * 32767.0 ) );
				audioBuffer[i * 2 + 1] = (short)( audioBuffer[i * 2 + 1] + (short)( percent * random * 32767.0 ) );
			}
		}
	}
}
