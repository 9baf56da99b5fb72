/*
 * Reads and rebuilds 32-byte timing packets. Bytes 0–3 are the RTP header and bytes 4–7 a 32-bit
 * timestamp. Then come the reference, received and send times as 8-byte RtpTimeFields, each with
 * whole seconds before the fraction. PacketData rebuilds every field from the current values each
 * time it is read. So setting a time, or changing the held header, changes the next serialization.
 */
using System;

namespace SymeZa.AirTunes.Net
{
    internal class TimingPacket
    {
        /// <summary>
        /// The exact size PacketFromData requires; both shorter and longer datagrams are refused.
        /// </summary>
        public const int kRTPTimingPacketSize = 32;

        private TimingPacket(RtpHeader header, byte[] packetData)
        {
            // Kept by reference, not copied. TimingListener relies on this when it changes the
            // header's payload type before reading PacketData.
            mRTPHeader = header;

            // Each four-byte field is passed through Endian.LEArray at its offset before
            // BitConverter reads it. This matches the call PacketData makes on each field on the
            // way out.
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
                byte[] packetData = new byte[kRTPTimingPacketSize];

                // The header bytes come from RtpHeader.PacketData, regenerated at this point. They
                // therefore reflect any edits made to the header after parsing.
                Array.Copy(mRTPHeader.PacketData, 0, packetData, 0, 4);

                // The timestamp has no setter, so replies carry the same value the request had.
                byte[] timestampBytes = BitConverter.GetBytes(mTimestamp);
                Endian.LEArray(timestampBytes);
                Array.Copy(timestampBytes, 0, packetData, 4, 4);

                byte[] referenceTimeIntBytes = BitConverter.GetBytes(mReferenceTime.Integer);
                Endian.LEArray(referenceTimeIntBytes);
                Array.Copy(referenceTimeIntBytes, 0, packetData, 8, 4);

                byte[] referenceTimeFracBytes = BitConverter.GetBytes(mReferenceTime.Fraction);
                Endian.LEArray(referenceTimeFracBytes);
                Array.Copy(referenceTimeFracBytes, 0, packetData, 12, 4);

                byte[] receivedTimeIntBytes = BitConverter.GetBytes(mReceievedTime.Integer);
                Endian.LEArray(receivedTimeIntBytes);
                Array.Copy(receivedTimeIntBytes, 0, packetData, 16, 4);

                byte[] receivedTimeFracBytes = BitConverter.GetBytes(mReceievedTime.Fraction);
                Endian.LEArray(receivedTimeFracBytes);
                Array.Copy(receivedTimeFracBytes, 0, packetData, 20, 4);

                byte[] sendTimeIntBytes = BitConverter.GetBytes(mSendTime.Integer);
                Endian.LEArray(sendTimeIntBytes);
                Array.Copy(sendTimeIntBytes, 0, packetData, 24, 4);

                byte[] sendTimeFracBytes = BitConverter.GetBytes(mSendTime.Fraction);
                Endian.LEArray(sendTimeFracBytes);
                Array.Copy(sendTimeFracBytes, 0, packetData, 28, 4);

                return packetData;
            }
        }


        /// <summary>
        /// The only way to construct the class, since the constructor is private. The length check
        /// here guarantees the constructor's reads, which go up to byte 31, stay in range.
        /// </summary>
        public static TimingPacket PacketFromData(RtpHeader header, byte[] packetData)
        {
            if (packetData.Length != kRTPTimingPacketSize)
            {
                return null;
            }

            return new TimingPacket(header, packetData);
        }

        RtpHeader mRTPHeader;
        UInt32 mTimestamp;
        /// <summary>
        /// These times are stored as RtpTimeField values; ToString shows them as TimeSpans through
        /// RtpTimeField.Time.
        /// </summary>
        RtpTimeField mReferenceTime;
        RtpTimeField mReceievedTime;
        RtpTimeField mSendTime;

        public RtpTimeField ReferenceTime
        {
            get { return mReferenceTime; }
            set { mReferenceTime = value; }
        }
        public RtpTimeField ReceivedTime
        {
            get { return mReceievedTime; }
            set { mReceievedTime = value; }
        }
        public RtpTimeField SentTime
        {
            get { return mSendTime; }
            set { mSendTime = value; }
        }
        public override string ToString()
        {
            return String.Format("SentTime: {0}\tReferenceTime: {1}\tReceivedTime: {2}\t",
                                    mSendTime.ToString(),
                                    mReferenceTime.ToString(),
                                    mReceievedTime.ToString());

        }
    }
}
