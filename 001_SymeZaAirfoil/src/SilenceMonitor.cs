/*
 * Measures how long processed audio has stayed silent, using the wall-clock time between
 * successive Process calls. When the total reaches the configured number of minutes, it raises
 * SilenceMonitorElapsed. The running total is reset by any non-silent buffer, by each
 * notification, and by changes to the enable or minutes settings.
 */
using System;
using System.ComponentModel;

namespace SymeZa.Airfoil
{
    class SilenceMonitor
    {
        public event EventHandler<EventArgs> SilenceMonitorElapsed;

        private Settings _appSettings;
        private object _monitorLock = new object();
        /// <summary>
        /// Kept in minutes and compared directly with Silence_Monitor_Minutes.
        /// </summary>
        private double _consequitiveSilence;
        private DateTime _lastProcessTime;

        internal SilenceMonitor(Settings appSettings)
        {
            _appSettings = appSettings;
            _consequitiveSilence = 0.0;
            _appSettings.PropertyChanged += SettingsChanged;
        }

        void SettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Silence_Monitor_Enabled")
            {
                _consequitiveSilence = 0.0;
            }
            else if (e.PropertyName == "Silence_Monitor_Minutes")
            {
                _consequitiveSilence = 0.0;
            }
        }

        internal void Process(Int16[] data)
        {
            DateTime currentTime = DateTime.Now;
            lock (_monitorLock)
            {
                // While monitoring is disabled the timestamp is kept current, so the disabled
                // period is not counted once monitoring resumes.
                if (! _appSettings.Silence_Monitor_Enabled)
                {
                    _lastProcessTime = currentTime;
                    return;
                }

                // The first call only records a starting time, because no interval exists yet.
                if (_lastProcessTime == DateTime.MinValue)
                {
                    _lastProcessTime = DateTime.Now;
                    return;
                }

                // The gap since the previous call is added as silence. For example, with silent
                // calls every 0.5 minutes and a 1-minute limit, the second call adds 0.5 and the
                // third reaches 1.0, which notifies and resets the total to zero.
                if (IsSilence(data))
                {
                    _consequitiveSilence += currentTime.Subtract(_lastProcessTime).TotalMinutes;
                }
                else
                {
                    _consequitiveSilence = 0.0;
                }

                if (_consequitiveSilence >= _appSettings.Silence_Monitor_Minutes)
                {
                    NotifySilenceTriggered();
                }

                _lastProcessTime = currentTime;
            }
        }

        private void NotifySilenceTriggered()
        {
            EventHandler<EventArgs> handler = SilenceMonitorElapsed;
            if (handler != null)
            {
                // BeginInvoke runs the handlers asynchronously, so Process does not wait on them
                // while holding the lock.
                handler.BeginInvoke(this, new EventArgs(), null, null);
            }
            _consequitiveSilence = 0.0;
        }

        private bool IsSilence(Int16[] data)
        {
            // An empty buffer counts as silence; any nonzero sample makes a buffer non-silent.
            if (data.Length == 0)
            {
                return true;
            }

            foreach (Int16 sample in data)
            {
                if (sample != 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
