/*
 * Delegates for an RTP audio connection reporting new or old sequence numbers, the new one with a
 * resend range.
 */
using System.Net.Sockets;
using System.Net.Security;
using SymeZa.AirTunes.Server;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	delegate void ReceivedNewSequenceNumberEventHandler(RtpAudioConnection sender, ushort seqNum, RtpResendRange missingSequenceRange);
	delegate void ReceivedOldSequenceNumberEventHandler(RtpAudioConnection sender, ushort seqNum);
}
