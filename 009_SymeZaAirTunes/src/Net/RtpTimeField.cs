/*
 * Holds a time in 32.32 fixed point: whole seconds plus a fraction of 2^32. The constructor adds
 * 2208988800 seconds so that values count from 1900, and Time reverses the conversion. For
 * example, 1.5 s gives Integer 2208988801 and Fraction 2147483648.
 */
using System;

namespace SymeZa.AirTunes.Net
{
    internal struct RtpTimeField
    {
        public UInt32 Integer;
        public UInt32 Fraction;

        public RtpTimeField(TimeSpan span)
        {
            double seconds = span.TotalSeconds;
            // Casting to long truncates toward zero, which keeps only the whole seconds.
            double integerPart = (long)seconds;
            double fractionPart = seconds - integerPart;

            // AirTunes time is based on 1900 .. so add appropriate seconds
            integerPart += 2208988800;
            fractionPart *= (1L << 32);

            Integer = (UInt32)integerPart;
            Fraction = (UInt32)fractionPart;
        }

        public TimeSpan Time
        {
            get
            {
                double span = 0.0;
                // Seconds
                span += ((Double)this.Fraction / (1L << 32));
                span += (Double)this.Integer;

                span -= 2208988800.0;
                return TimeSpan.FromSeconds(span);
            }
        }

        public override string ToString()
        {
            return String.Format("{0}", Time);
        }
    }
}
