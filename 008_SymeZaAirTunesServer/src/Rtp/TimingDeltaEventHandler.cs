/*
 * Callback through which a timing connection reports a delta as a double.
 */
using System.Net.Sockets;
using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server.Rtp {
    internal delegate void TimingDeltaEventHandler (RtpTimingConnection connection, double delta);
}
