/*
 * Delegates for timing connections reporting a clock delta and control connections reporting a
 * timestamp's play time.
 */
using System;
using System.Net.Sockets;

using SymeZa.AirTunes.Server;
using SymeZa.Neurotransmitter;

namespace SymeZa.AirTunes.Server.Rtp
{
	delegate void TimingDeltaEventHandler (RtpTimingConnection connection, double delta);
	delegate void PlayTimestampTimeEventHandler (RtpControlConnection sender, ulong timestamp, TimeSpan atTime);
}
