/*
 * Represents the 32-byte RTP timing packet: a 4-byte RTP header, a 32-bit timestamp, and three
 * time fields (reference, received, sent), each split into a 32-bit integer and a 32-bit fraction.
 * The public constructor builds an outgoing request carrying only the send time, and PacketData
 * writes all fields at fixed offsets. PacketFromData parses a reply, and its constructor reorders
 * bytes of packetData in place as it reads.
 */
using System;

namespace SymeZa.AirTunes.Server.Rtp
{
	internal class RtpTimingPacket
	{
		public const int kRTPTimingPacketSize = 32;

		RtpHeader mRTPHeader;
		UInt32 mTimestamp;
		RtpTimeField mReferenceTime;
		RtpTimeField mReceievedTime;
		RtpTimeField mSendTime;

		/// <summary>
		/// The timestamp, reference and received fields keep their default values, so they go out
		/// as zero.
		/// </summary>
		public RtpTimingPacket(RtpHeader header, RtpTimeField sentTime)
		{
			mRTPHeader = header;
			mSendTime = sentTime;
		}

		private RtpTimingPacket(RtpHeader header, byte[] packetData)
		{
			mRTPHeader = header;

			// Each field's bytes are reordered in place before reading, so the caller's buffer is
			// changed.
			Endian.LEArray(packetData, 4, 4);
			mTimestamp = BitConverter.ToUInt32(packetData, 4);

			Endian.LEArray(packetData, 8, 4);
			mReferenceTime.Integer = BitConverter.ToUInt32(packetData, 8);
			Endian.LEArray(packetData, 12, 4);
			mReferenceTime.Fraction = BitConverter.ToUInt32(packetData, 12);

			Endian.LEArray(packetData, 16, 4);
			mReceievedTime.Integer = BitConverter.ToUInt32(packetData, 16);
			Endian.LEArray(packetData, 20, 4);
			mReceievedTime.Fraction = BitConverter.ToUInt32(packetData, 20);

			Endian.LEArray(packetData, 24, 4);
			mSendTime.Integer = BitConverter.ToUInt32(packetData, 24);
			Endian.LEArray(packetData, 28, 4);
			mSendTime.Fraction = BitConverter.ToUInt32(packetData, 28);
		}

		public byte[] PacketData
		{
			get
			{
				byte[] outData = new byte[kRTPTimingPacketSize];
				byte[] buffer = mRTPHeader.PacketData;
				// Only the 4-byte fixed header is copied; the header carries no timestamp of its
				// own.
				Array.Copy(buffer, 0, outData, 0, 4);

				buffer = BitConverter.GetBytes(mTimestamp);
				Endian.LEArray(buffer);
				Array.Copy(buffer, 0, outData, 4, 4);

				buffer = BitConverter.GetBytes(mReferenceTime.Integer);
				Endian.LEArray(buffer);  
				Array.Copy(buffer, 0, outData, 8, 4);
				buffer = BitConverter.GetBytes(mReferenceTime.Fraction);
				Endian.LEArray(buffer);  
				Array.Copy(buffer, 0, outData, 12, 4);

				buffer = BitConverter.GetBytes(mReceievedTime.Integer);
				Endian.LEArray(buffer);  
				Array.Copy(buffer, 0, outData, 16, 4);
				buffer = BitConverter.GetBytes(mReceievedTime.Fraction);
				Endian.LEArray(buffer);  
				Array.Copy(buffer, 0, outData, 20, 4);

				buffer = BitConverter.GetBytes(mSendTime.Integer);
				Endian.LEArray(buffer);  
				Array.Copy(buffer, 0, outData, 24, 4);
				buffer = BitConverter.GetBytes(mSendTime.Fraction);
				Endian.LEArray(buffer);  
				Array.Copy(buffer, 0, outData, 28, 4);

				return outData;
			}
		}

		public static RtpTimingPacket PacketFromData(RtpHeader header, byte[] packetData)
		{
			// Only exactly 32 bytes are accepted; a longer or shorter reply returns null.
			if (packetData.Length != kRTPTimingPacketSize)
			{
				return null;
			}

			return new RtpTimingPacket(header, packetData);
		}

		public RtpTimeField ReferenceTime
		{
			get { return mReferenceTime; }
		}

		public RtpTimeField ReceivedTime
		{
			get { return mReceievedTime; }
		}

		public RtpTimeField SentTime
		{
			get { return mSendTime; }
		}
	}
}
