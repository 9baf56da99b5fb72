/*
 * Parses and builds the 4-byte fixed part of an RTP header: version, extension bit, 4-bit source
 * count, marker bit, 7-bit payload type and 16-bit sequence number.
 */
using System;

namespace SymeZa.AirTunes.Server.Rtp
{
	internal class RtpHeader
	{
		public const int kRTPHeaderSize = 4;

		bool padding = false;
		bool extension = false;
		byte source = 0;

		bool marker = false;
		byte payloadType;
		ushort sequenceNumber;

		public bool Padding 
		{
			get { return padding; }
			set { padding = value; }
		}

		public bool Extension
		{
			get { return extension; }
			set { extension = value; }
		}

		public byte Source
		{
			get { return source; }
			// Masked to four bits so it cannot spill into the version or flag bits when OR-ed into
			// the first byte.
			set { source = (byte)(value & 0x0F); }
		}

		public bool Marker
		{
			get { return marker; }
			set { marker = value; }
		}

		public byte PayloadType
		{
			get { return payloadType; }
			set { payloadType = (byte)(0x7F & value); }
		}

		public ushort SequenceNumber
		{
			get { return sequenceNumber; }
			set { sequenceNumber = value; }
		}

		public static RtpHeader PacketFromData(byte[] data)
		{
			if (data.Length < kRTPHeaderSize)
			{
				return null;
			}

			RtpHeader h = new RtpHeader();

			// The top two bits must be 10, RTP version 2; anything else is rejected with null.
			if ((data[0] & 0xC0) != 0x80)
			{
				return null;
			}

			if ((data[0] & 0x10) != 0)
			{
				h.Extension = true;
			}

			h.Source = (byte)(data[0] & 0x0F);

			if ((data[1] & 0x80) != 0)
			{
				h.Marker = true;
			}

			h.PayloadType = (byte)(data[1] & 0x7F);


			// The sequence number is read big-endian: bytes 0x01 0x02 give 258.
			h.SequenceNumber = (ushort)((data[2] << 8) | data[3]);

			return h;
		}

		public byte[] PacketData
		{
			get
			{
				byte[] outData = new byte[kRTPHeaderSize];
				// 0x80 writes version 2; the padding flag is never written.
				outData[0] = 0x80;
				if (Extension)
				{
					outData[0] |= 0x10;
				}
				outData[0] |= Source;

				outData[1] = 0x00;
				if (Marker)
				{
					outData[1] |= 0x80;
				}
				outData[1] |= (byte)(PayloadType & 0x7F);

				byte[] seqData = BitConverter.GetBytes(SequenceNumber);
				Endian.LEArray(seqData);
				Array.Copy(seqData, 0, outData, 2, 2);

				return outData;
			}
		}
	}
}
