using System;
using System.Threading;
using System.Windows.Controls;

namespace SymeZa.Epidermis
{
    /// <summary>
    /// A level bar: green up to the provider's stereo level, gray beyond it, read 25 times a second.
    /// </summary>
    public partial class AudioMeters : UserControl, IDisposable
    {
        private IMeterDataProvider _dataProvider;
        private Timer _updateTimer;

        public AudioMeters()
        {
            InitializeComponent();
        }

        public IMeterDataProvider DataProvider
        {
            set
            {
                _dataProvider = value;

                // One timer at a time updates the bar; it runs on a thread-pool thread.
                if (_updateTimer != null)
                    _updateTimer.Dispose();
                _updateTimer = new Timer(UpdateMeters, null, 0, 40);
            }
        }

        private void UpdateMeters(object state)
        {
            IMeterDataProvider provider = _dataProvider;
            float level = provider == null ? 0.0f : provider.GetStereoLevel();

            // Both stops sit at the level, so the bar turns from green to gray at a hard edge.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                meterFilledStop.Offset = level;
                meterEmptyStart.Offset = level;
            }));
        }

        public void Dispose()
        {
            if (_updateTimer != null)
                _updateTimer.Dispose();
        }
    }
}
