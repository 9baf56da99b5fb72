/*
 * Callbacks reporting a new sequence number with a missing range, or an old one.
 */
using System;

namespace SymeZa.AirTunes.Server.Rtp.Audio {
    internal delegate void ReceivedNewSequenceNumberEventHandler(RtpAudioConnection sender, UInt16 seqNum, RtpResendRange missingSequenceRange);
    internal delegate void ReceivedOldSequenceNumberEventHandler(RtpAudioConnection sender, UInt16 seqNum);
}
