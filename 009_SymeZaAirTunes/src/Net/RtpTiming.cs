/*
 * Provides a process-relative clock. Now is the wall-clock time elapsed since StartupTime was set
 * during static initialization. The constructor is private, so the class is never instantiated.
 */
using System;

namespace SymeZa.AirTunes.Net
{
    public sealed class RtpTiming
    {
        private RtpTiming() 
        { 
        }
        static internal readonly DateTime StartupTime = DateTime.Now;

        public static TimeSpan Now
        {
            get
            {
                return DateTime.Now - StartupTime;
            }
        }

        internal const double kTimestampsPerSec = 44100.0;
    }
}
