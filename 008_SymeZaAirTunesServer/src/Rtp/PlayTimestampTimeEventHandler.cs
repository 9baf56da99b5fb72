/*
 * Callback from a control connection pairing a ulong timestamp with a TimeSpan.
 */
using System;
using System.Net.Sockets;
using SymeZa.AirTunes.Server.IPNetworking;
using System.Security.Cryptography;

namespace SymeZa.AirTunes.Server.Rtp {
    internal delegate void PlayTimestampTimeEventHandler(RtpControlConnection sender, ulong timestamp, TimeSpan atTime);
}
