using System;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// This computer's own output, played in step with the remote speakers. So far only what the
    /// shared control connection calls is declared; the playback is still to be written.
    /// </summary>
    public abstract class LocalSpeaker : Speaker
    {
        /// <summary>
        /// The audio timestamp that is to be playing at the given RTP time.
        /// </summary>
        internal void SetNowPlayingTimestamp(ulong timestamp, TimeSpan rtpTime)
        {
            throw new NotImplementedException();
        }
    }
}
