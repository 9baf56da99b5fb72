/*
 * Holds server, control and timing ports, a time signature and audio latency as one value type.
 */
using System;

namespace SymeZa.AirTunes.Net
{
    struct RtpConnectionInitialState
    {
        public UInt16 ServerPort;
        public UInt16 ControlPort;
        public UInt16 TimingPort;
        public RtpConnectionTimeSignature TimeSignature;
        public UInt32 AudioLatency;
    }
}
