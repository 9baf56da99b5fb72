/*
 * Sets LimitElapsed once the buffers passed to ProcessAudio have been all zero for at least
 * TimeLimit seconds in a row. The node starts bypassed, and any change to Bypass or TimeLimit
 * restarts the count through its own PropertyChanged handler. LimitElapsed is only ever set to
 * true here.
 */
using System;

namespace SymeZa.Transduction
{
	public class SilenceMonitorNode: AudioNode
	{
		private double _consecutiveSilence;
		private DateTime _lastProcessTime;

		private int		_silenceMonitorSeconds;
		public int TimeLimit
		{
			get { return _silenceMonitorSeconds; }
			set { _silenceMonitorSeconds = value; NotifyPropertyChanged("TimeLimit"); }
		}

		private bool _elapsed;
		public bool LimitElapsed
		{
			get { return _elapsed; }
			set { _elapsed = value; NotifyPropertyChanged("LimitElapsed"); }
		}

		public SilenceMonitorNode() : base()
		{
			// Subscribes before assigning Bypass and TimeLimit, so those assignments already reset
			// the monitor.
			PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(SilenceMonitorNode_PropertyChanged);
			
			Bypass = true;
			TimeLimit = 0;
		}

		public void ResetMonitor()
		{
			_lastProcessTime = DateTime.MinValue;
			_consecutiveSilence = 0.0;
		}

		void SilenceMonitorNode_PropertyChanged( object sender, System.ComponentModel.PropertyChangedEventArgs e )
		{
			if ( e.PropertyName == "Bypass" || e.PropertyName == "TimeLimit" )
				ResetMonitor();
		}

		public void ProcessAudio( short[] data )
		{
			if ( Bypass )	return;

			DateTime now = DateTime.Now;

			// The first call after a reset only records the time, since there is no interval to
			// count yet.
			if ( _lastProcessTime == DateTime.MinValue )
			{
				_lastProcessTime = now;
				return;
			}

			// Counts wall-clock time between calls as silence when the current buffer is all zero;
			// any nonzero sample restarts the count at 0.
			if ( IsSilence( data ) )		_consecutiveSilence += now.Subtract( _lastProcessTime ).TotalSeconds;
			else							_consecutiveSilence = 0;


			// With TimeLimit 0, the second call after a reset sets the flag even for non-silent
			// audio, because 0 >= 0.
			if ( _consecutiveSilence >= TimeLimit )
				LimitElapsed = true;

			_lastProcessTime = now;
		}

		private bool IsSilence( short[] data )
		{
			// A null or empty buffer counts as silence.
			if ( data == null || data.Length == 0 )			return true;

			foreach ( short sample in data )
				if ( sample != 0 )		return false;

			return true;
		}
	}
}
