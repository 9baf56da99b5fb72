using System;
using System.Windows;
using System.Windows.Controls;

namespace SymeZa.Airfoil
{
	/// <summary>
	/// Interaction logic for AudioMeters.xaml
	/// </summary>
	internal partial class AudioMeters : UserControl, IDisposable
	{
		private FxLevelMeters _meters = null;
		private System.Threading.Timer _updateTimer = null;

		public AudioMeters()
		{
			InitializeComponent();
		}

		internal FxLevelMeters Meters
		{
			set
			{
				_meters = value;

				// A timer left over from an earlier source is stopped first, so only one timer
				// ever updates the bar.
				if (null != _updateTimer)
					_updateTimer.Dispose();

				// This fires at once and then every 40 ms, which is 25 times a second. It runs on
				// a thread-pool thread, not the UI thread.
				_updateTimer = new System.Threading.Timer(UpdateMeters, null /* stateInfo*/, 0 /* dueTime */, 40 /* period */);
			}
		}

		private void UpdateMeters(Object stateInfo)
		{
			float meterLevel = 0.0f;

			// meters can go null if the effects are changed while we're running
			if (null != _meters)
			{
				float left, right;

				_meters.GetRMSMetered(out left, out right);

				meterLevel = (left + right) / 2.0f;
			}

			// invoke the update on the main thread
			this.meterFilledStop.Dispatcher.BeginInvoke( 
				new Action(() =>
					{
						// Both stops sit at the same offset so the bar switches from green to gray
						// at a hard edge rather than a gradient. The level is written as the
						// offset directly, so values above 1 read as a full bar.
						this.meterFilledStop.Offset = meterLevel;
						this.meterEmptyStart.Offset = meterLevel;
					})
				, new object[0] );
		}


		#region IDisposable Members

		public void Dispose()
		{
			if (null != _updateTimer)
				_updateTimer.Dispose();
		}

		#endregion
	}
}
