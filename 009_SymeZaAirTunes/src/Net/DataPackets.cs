/*
 * Handles the two control-channel payloads: ResendPacket parses an inbound 8-byte resend request,
 * and SyncPacket serializes an outbound 20-byte sync. Each multi-byte field goes through
 * Endian.LEArray, either before reading it or after converting it to bytes.
 */
using System;

namespace SymeZa.AirTunes.Net
{
    class ResendPacket
    {
        RtpHeader mHeader;
        ushort mMissedSeqNum;
        ushort mCount;

        public const int kRTPResendPacketSize = 8;

        /// <summary>
        /// Runs Endian.LEArray on the caller's buffer before reading. The two 16-bit fields are the
        /// first missing sequence number (bytes 4-5) and the count (bytes 6-7).
        /// </summary>
        private ResendPacket (RtpHeader header, byte[] packetData)
        {
            mHeader = header;

            Endian.LEArray (packetData, 4, 2);
            mMissedSeqNum = BitConverter.ToUInt16(packetData, 4);

            Endian.LEArray (packetData, 6, 2);
            mCount = BitConverter.ToUInt16 (packetData, 6);
        }

        public static ResendPacket PacketFromData (RtpHeader header, byte[] packetData)
        {
            // Returns null for any other length. HandlePacket logs that as a malformed recovery
            // packet.
            if (packetData.Length != kRTPResendPacketSize) {
                return null;
            }

            return new ResendPacket (header, packetData);
        }

        public ushort MissedSeqNum
        {
            get { return mMissedSeqNum; }
        }

        public ushort Count
        {
            get { return mCount; }
        }

    }

    class SyncPacket
    {
        RtpHeader mRTPHeader;
        uint mTimestamp;
        RtpTimeField mNowPlaying;
        uint mNextTimestamp;

        public const int kRTPSyncHeaderSize = 20;

        public SyncPacket (RtpHeader header)
        {
            mRTPHeader = header;
        }

        public byte[] PacketData
        {
            get {
                // Layout: bytes 0-3 are the first four header bytes, 4-7 NowTimestamp, 8-11 and
                // 12-15 the integer and fraction parts of CurrentTime, and 16-19 NextTimestamp.
                byte[] packetData = new byte[kRTPSyncHeaderSize];
                Array.Copy (mRTPHeader.PacketData, 0, packetData, 0, 4);

                byte[] timestampArray = BitConverter.GetBytes (mTimestamp);
                Endian.LEArray (timestampArray);
                Array.Copy (timestampArray, 0, packetData, 4, 4);

                byte[] nowPlaying = BitConverter.GetBytes (mNowPlaying.Integer);
                Endian.LEArray (nowPlaying);
                Array.Copy (nowPlaying, 0, packetData, 8, 4);
                nowPlaying = BitConverter.GetBytes (mNowPlaying.Fraction);
                Endian.LEArray (nowPlaying);
                Array.Copy (nowPlaying, 0, packetData, 12, 4);

                byte[] nextTimestampArray = BitConverter.GetBytes (mNextTimestamp);
                Endian.LEArray (nextTimestampArray);
                Array.Copy (nextTimestampArray, 0, packetData, 16, 4);
                
                return packetData;
            }
        }

        public uint NowTimestamp
        {
            get { return mTimestamp; }
            set { mTimestamp = value; }
        }

        public RtpTimeField CurrentTime
        {
            get { return mNowPlaying; }
            set { mNowPlaying = value; }
        }

        public uint NextTimestamp
        {
            get { return mNextTimestamp; }
            set { mNextTimestamp = value; }
        }
    }

}
