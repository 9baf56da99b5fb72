using System;

namespace SymeZa.AirTunes.Server.Rtp
{
	/// <summary>
	/// A sync packet from the sender's control port, 20 bytes: the 4-byte RTP header, the RTP
	/// timestamp now playing, the sender's clock at that moment (NTP integer and fraction), and the
	/// next timestamp to be sent, each 4 bytes big-endian.
	/// </summary>
	internal class RtpSyncHeader
	{
		public const int kRTPSyncHeaderSize = 20;

		RtpHeader mRTPHeader;
		UInt32 mTimestamp;
		RtpTimeField mNowPlaying;
		UInt32 mNextTimestamp;

		private RtpSyncHeader(RtpHeader header, byte[] packetData)
		{
			mRTPHeader = header;

			Endian.LEArray(packetData, 4, 4);
			mTimestamp = BitConverter.ToUInt32(packetData, 4);

			Endian.LEArray(packetData, 8, 4);
			mNowPlaying.Integer = BitConverter.ToUInt32(packetData, 8);
			Endian.LEArray(packetData, 12, 4);
			mNowPlaying.Fraction = BitConverter.ToUInt32(packetData, 12);

			Endian.LEArray(packetData, 16, 4);
			mNextTimestamp = BitConverter.ToUInt32(packetData, 16);
		}

		/// <summary>
		/// Returns null for any length other than 20 bytes.
		/// </summary>
		public static RtpSyncHeader PacketFromData(RtpHeader header, byte[] packetData)
		{
			if (packetData.Length != kRTPSyncHeaderSize)
			{
				return null;
			}

			return new RtpSyncHeader(header, packetData);
		}

		public UInt32 Timestamp
		{
			get { return mTimestamp; }
		}

		public RtpTimeField NowPlaying
		{
			get { return mNowPlaying; }
		}

		public UInt32 NextTimestamp
		{
			get { return mNextTimestamp; }
		}
	}
}
