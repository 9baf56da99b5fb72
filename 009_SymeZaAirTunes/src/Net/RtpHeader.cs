/*
 * Reads and builds the first four bytes of an RTP packet. Byte 0 holds flag bits and a four-bit
 * field. Byte 1 holds the marker bit and a seven-bit payload type. Bytes 2–3 hold a 16-bit
 * sequence number, read high byte first. PacketData writes the same fields back and sets the top
 * two bits of byte 0 to 10.
 */
using System;

namespace SymeZa.AirTunes.Net
{
    internal class RtpHeader
    {
        public bool Padding
        {
            get { return padding; }
            set { padding = value; }
        } private bool padding;

        public bool Extension
        {
            get { return extension; }
            set { extension = value; }
        } bool extension;

        public byte Source
        {
            get { return source; }
            // Masked to the low four bits, so storing 0x1F keeps 0x0F. This stops it spilling into
            // the flag bits when PacketData ORs it into byte 0.
            set { source = (byte)(value & 15); }
        } byte source;

        public bool Marker
        {
            get { return marker; }
            set { marker = value; }
        } bool marker;

        public byte PayloadType
        {
            get { return payloadType; }
            // Masked to seven bits because the top bit of byte 1 belongs to Marker. For example,
            // 0xD2 is stored as 0x52.
            set { payloadType = (byte) (value & (byte) 127); }
        } byte payloadType;

        public UInt16 SequenceNumber
        {
            get { return sequenceNumber; }
            set { sequenceNumber = value; }
        } UInt16 sequenceNumber;

        public const int kRTPHeaderSize = 4;

        public static RtpHeader PacketFromData(byte[] data)
        {
            // Returns null for fewer than four bytes; any bytes after the header are ignored here.
            if (data.Length < kRTPHeaderSize)
            {
                return null;
            }

            RtpHeader header = new RtpHeader();
            if ((data[0] & 0x10) != 0)
            {
                header.Extension = true;
            }

            header.Source = (byte)(data[0] & 0x0F);

            if ((data[1] & 0x80) != 0)
            {
                header.Marker = true;
            }

            header.PayloadType = (byte) (data[1] & 0x7f);
            // Read big-endian: bytes 0x01 0x02 give sequence number 258.
            header.SequenceNumber = (UInt16) ((data[2] << 8) | data[3]);

            return header;
        }

        public byte[] PacketData
        {
            get
            {
                // 80 60 [seqno - lo] [seqno - hi]
                byte[] data = new byte[kRTPHeaderSize];

                // 0x80 sets the top two bits to 10, which is the RTP version field set to 2.
                data[0] = 0x80;

                if (Extension)
                {
                    data[0] |= 0x10;
                }

                data[0] |= Source;

                data[1] = 0;

                if (Marker)
                {
                    data[1] |= 0x80;
                }

                data[1] |= PayloadType;

                byte[] sequenceBytes = BitConverter.GetBytes(SequenceNumber);
                Endian.LEArray(sequenceBytes);
                Array.Copy(sequenceBytes, 0, data, 2, 2);
                return data;
            }
        }
    }
}
