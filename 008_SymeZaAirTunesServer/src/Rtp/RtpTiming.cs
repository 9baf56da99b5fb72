/*
 * Provides a process-wide clock: Now is the local wall-clock time elapsed since RtpTiming's static
 * fields were initialised.
 */
using System;

namespace SymeZa.AirTunes.Server.Rtp
{
    public sealed class RtpTiming
    {
        internal static readonly DateTime StartupTime = DateTime.Now;

        internal const double kTimestampsPerSec = 44100;

        private RtpTiming()
        {
        }

        public static TimeSpan Now
        {
            get
            {
                return DateTime.Now - StartupTime;
            }
        }
    }
}
