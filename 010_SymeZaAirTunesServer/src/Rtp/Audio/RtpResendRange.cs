/*
 * Describes a run of missing RTP packets as a first sequence number and a count.
 */
using System.Net.Sockets;
using System.Net.Security;

using SymeZa.AirTunes.Server;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	class RtpResendRange
	{
		public RtpResendRange(ushort first, uint count)
		{
			this.first = first;
			this.count = count;
		}
		
		public ushort	first;
		public uint		count;
	}
}
