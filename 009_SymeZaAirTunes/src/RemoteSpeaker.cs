using System;
using SymeZa.AirTunes.Net;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// A speaker on the network, reached through its AirTunes session. So far only what the shared
    /// control connection calls is declared; the session that answers it is still to be written.
    /// </summary>
    public abstract class RemoteSpeaker : Speaker
    {
        /// <summary>
        /// How much the speaker's own latency differs from the control connection's default.
        /// </summary>
        internal TimeSpan ControlConnectionExtraLatency
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Sends again a packet the speaker asked for on the control connection.
        /// </summary>
        internal void ControlConnectionResendPacket(RtpPacket packet)
        {
            throw new NotImplementedException();
        }
    }
}
