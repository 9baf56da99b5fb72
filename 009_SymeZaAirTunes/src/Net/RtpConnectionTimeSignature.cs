/*
 * Bundles a play time, 16-bit sequence number and 32-bit timestamp.
 */
using System;

namespace SymeZa.AirTunes.Net
{
    struct RtpConnectionTimeSignature
    {
        public float NormalPlayTime;
        public UInt16 Sequence;
        public UInt32 Timestamp;
    }
}
