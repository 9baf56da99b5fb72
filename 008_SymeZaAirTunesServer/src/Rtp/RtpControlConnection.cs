/*
 * Runs the RTP control channel. Incoming sync packets (payload 0x54) have their 32-bit timestamps
 * widened to 64 bits by RtpTimestampFixer; each one newer than the last is reported through
 * PlayTimestampTime and also resets the resend window to the sync's span in packets. Callers
 * report sequence numbers of the data stream through ReceivedNewSequenceNumber and
 * ReceivedOldSequenceNumber; RtpResendManager keeps the gaps and decides which to ask for again,
 * and ResendRanges sends one 8-byte resend request (payload 0x55) per contiguous run to the
 * endpoint set through RemoteAddress. RtpTimeField converts between TimeSpan and 32.32 NTP-style
 * time fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace SymeZa.AirTunes.Server.Rtp
{
    internal class RtpControlConnection : RtpConnection
    {
        public RtpControlConnection(IPNetworking.SyncCloseSignaler closeSignaler, AddressFamily family)
            : base(closeSignaler, family)
        {
            mResendManager = new RtpResendManager();
            mTimestampFixer = new RtpTimestampFixer();
        }

        protected override void HandlePacket(RtpHeader header, byte[] packetData)
        {
            RtpSyncHeader syncHeader = RtpSyncHeader.PacketFromData(header, packetData);

            if (syncHeader == null) {
                Logger.SharedLogger.Write("Received sync packet with invalid header");
                return;
            }

            // Widening lets the comparison below survive 32-bit rollover: a sync after the wrap
            // yields a larger value than one before it.
            ulong fullTimestamp = mTimestampFixer.FullTimestampForTimestamp(syncHeader.Timestamp);
            TimeSpan atTime = syncHeader.NowPlaying.Time;

            // Only syncs newer than the last one acted on update state; a repeated or reordered
            // older sync is ignored.
            if (fullTimestamp > mLastTimestampReceived) {
                // Unsigned subtraction wraps, so the distance is right even if the counter rolled
                // over between the two values. Example: a distance of 11025 with 352 samples per
                // packet gives 11025 / 352 = 31 packets, the remainder dropped; the ushort cast
                // keeps the low 16 bits.
                uint rtpLatency = syncHeader.NextTimestamp - syncHeader.Timestamp;
                uint packetLatency = rtpLatency / mSamplesPerPacket;
                mResendManager.PacketLatency = (ushort)packetLatency;

                OnPlayTimestampTime(fullTimestamp, atTime);
                mLastTimestampReceived = fullTimestamp;
            }
        }

        protected override bool AcceptsPayloadType(byte payloadType)
        {
            // Only sync packets; other payloads are logged and dropped by the base class.
            return payloadType == kRTPSyncPayloadType;
        }

        protected override int PreferredPort
        {
            get
            {
                return 6001;
            }
        }

        public IPEndPoint RemoteAddress
        {
            set
            {
                // Connecting the UdpClient fixes the default destination that the endpoint-less
                // Send in ResendRanges needs; it must be set before any resend is triggered, or
                // Send throws InvalidOperationException.
                mUdpClient.Connect(value);
            }
        }

        public uint SamplesPerPacket
        {
            set {
                // Divisor for the packet latency computed from each sync; 0 would make that
                // division throw DivideByZeroException.
                mSamplesPerPacket = value;
            }
            get {
                return mSamplesPerPacket;
            }
        }

        private void ResendRanges(RtpResendRange[] ranges) {
            if (ranges.Length == 0) {
                return;
            }

            // Every request of one call shares this header: payload 0x55, marker bit set, sequence
            // number 1; only its first 4 bytes reach the wire.
            RtpHeader resendBaseHeader = new RtpHeader();
            resendBaseHeader.PayloadType = kRTPResendPayloadType;
            resendBaseHeader.Marker = true;
            resendBaseHeader.SequenceNumber = 1;

            RtpResendHeader resendHeader;
            byte[] packetData;

            // One datagram per range, so the ranges {5, 3} and {9, 1} make two requests.
            foreach (RtpResendRange range in ranges) {
                resendHeader = new RtpResendHeader(resendBaseHeader, range.Location, range.Length);
                packetData = resendHeader.PacketData;
                mUdpClient.Send(packetData, packetData.Length);
            }
        }

        /// <summary>
        /// The current number is set first so that the new gap and all older pending ones are
        /// judged against it in GetSequencesToResend.
        /// </summary>
        public void ReceivedNewSequenceNumber(ushort seqNum, RtpResendRange missingSeqRange) {
            mResendManager.CurrentSequenceNumber = seqNum;
            mResendManager.AddMissingSequenceRange(missingSeqRange);

            RtpResendRange[] ranges = mResendManager.GetSequencesToResend();
            ResendRanges(ranges);
        }

        public void ReceivedOldSequenceNumber(ushort seqNum)
        {
            // A late arrival leaves the pending set so it is never requested again; unknown
            // numbers are ignored.
            mResendManager.MarkSequenceNumberReceived(seqNum);
        }

        public event PlayTimestampTimeEventHandler PlayTimestampTime;

		/// <summary>
		/// Handlers get the 64-bit timestamp and the time carried in the sync packet's NowPlaying
		/// field.
		/// </summary>
		protected virtual void OnPlayTimestampTime(ulong timestamp, TimeSpan atTime)
		{
			if (PlayTimestampTime != null)
			{
				PlayTimestampTime(this, timestamp, atTime);
			}
		}

        private RtpResendManager mResendManager;
        private RtpTimestampFixer mTimestampFixer;

        /// <summary>
        /// RTP payload type values for sync input and resend output.
        /// </summary>
        private const byte kRTPSyncPayloadType = 0x54;
        private const byte kRTPResendPayloadType = 0x55;

        /// <summary>
        /// Default used until the SamplesPerPacket setter changes it.
        /// </summary>
        private uint mSamplesPerPacket = 352;
        private ulong mLastTimestampReceived;
        
    }

    /// <summary>
    /// Builds an 8-byte resend request: bytes 0 to 3 come from the RTP header, bytes 4 to 5 hold
    /// the first missing sequence number and bytes 6 to 7 the count, each passed through
    /// Endian.LEArray before copying. For the range {100, 3} the tail carries 100 and 3.
    /// </summary>
    internal class RtpResendHeader
    {
        public RtpResendHeader(RtpHeader header, ushort missedSeqNum, ushort count) {
            mHeader = header;
            mMissedSeqNum = missedSeqNum;
            mCount = count;
        }

        public byte [] PacketData
        {
            get
            {
                byte [] headerBytes = new byte[8];
                byte [] temporary;
                byte [] header = mHeader.PacketData;

                Array.Copy( header, 0, headerBytes, 0, 4);
                
                temporary = BitConverter.GetBytes(mMissedSeqNum);
                Endian.LEArray( temporary );
                Array.Copy(temporary, 0, headerBytes, 4, 2);
                
                temporary = BitConverter.GetBytes(mCount);
                Endian.LEArray( temporary );
                Array.Copy(temporary, 0, headerBytes, 6, 2);

                return headerBytes;
            }
        }

        private RtpHeader mHeader;
        private ushort mMissedSeqNum;
        private ushort mCount;
    }

    /// <summary>
    /// Keeps one AFSRTPResendPacket per missing sequence number, keyed by that number; each
    /// GetSequencesToResend call decides, relative to CurrentSequenceNumber and PacketLatency,
    /// which to request again and which to give up on.
    /// </summary>
    internal class RtpResendManager
    {
        public RtpResendManager()
        {
            mPackets = new Dictionary<UInt16, AFSRTPResendPacket>();
        }

        public UInt16 CurrentSequenceNumber
        {
            get { return mCurSeqNum; }
            set { mCurSeqNum = value; }
        }

        public UInt16 PacketLatency
        {
            get { return mPacketLatency; }
            set { mPacketLatency = value; }
        }

        /// <summary>
        /// Adds each number from Location up to but not including Max; numbers already pending keep
        /// their last-requested mark, so a repeated report does not cause an early re-request.
        /// Length 0 adds nothing.
        /// </summary>
        public void AddMissingSequenceRange(RtpResendRange range)
        {
            ushort max = range.Max;
            for (ushort i = range.Location; i < max; i++)
            {
                if (!mPackets.ContainsKey(i))
                    mPackets.Add(i, new AFSRTPResendPacket(i));
            }
        }

        public RtpResendRange[] GetSequencesToResend()
        {
            List<ushort> jitterWanted = new List<ushort>();
            List<ushort> jitterIgnored = new List<ushort>();

            foreach (KeyValuePair<UInt16, AFSRTPResendPacket> kvp in mPackets)
            {
                AFSRTPResendPacket packet = kvp.Value;

                // Both distances are modular 16-bit: how far the current number is past the
                // missing one, and past the last request for it.
                UInt16 seqNew = (ushort) (mCurSeqNum - packet.SequenceNumber);
                UInt16 lastResent = (ushort) (mCurSeqNum - packet.LastResentSequenceNumber);
                
                // resend packets until we're avoiding jitter
                if( seqNew > mPacketLatency || RtpTimestampFixer.SeqNumGT(packet.SequenceNumber, mCurSeqNum) ) {
                    // Dropped once it is more than PacketLatency behind the current number, or
                    // when it lies ahead of it.
                    jitterIgnored.Add( packet.SequenceNumber );
                }

                // Example with PacketLatency 30: packet 100 at current 110 has seqNew 10 and,
                // never requested, lastResent 10; 10 > 10*7/8 = 8, so it is requested and marked
                // 110. At current 112, lastResent 2 is not above 12*7/8 = 10, so it waits. At
                // current 140, seqNew 40 exceeds 30 and it is dropped. An entry can be requested
                // and dropped in the same pass.
                if ( lastResent > (seqNew*7/8) ) {
                    // we haven't resent this in too long either, so ask for it
                    packet.LastResentSequenceNumber = mCurSeqNum;
                    jitterWanted.Add( packet.SequenceNumber );
                }
            }

            // Removal is deferred to here because a Dictionary cannot be modified while it is
            // enumerated.
            foreach (UInt16 expiredSeqNum in jitterIgnored)
                mPackets.Remove(expiredSeqNum);

            // might as well sort
            jitterWanted.Sort();

            if ( jitterWanted.Count > 15 ) {
                Logger.SharedLogger.Write("Warning: asking for a large resend of {0} packets.", jitterWanted.Count);
            }

            List<RtpResendRange> ranges = new List<RtpResendRange>();
            
            // Sorted numbers merge into runs: {5, 6, 7, 9} becomes {5, 3} and {9, 1}. The starting
            // range {0, 0} is never emitted while empty, and a first number 0 just extends it to
            // {0, 1}. Sorting is numeric, so a run across 65535 to 0 comes out as two ranges.
            RtpResendRange curRange = new RtpResendRange( );
            foreach (ushort cur in jitterWanted)
            {
                if (cur == curRange.Max) {
                    curRange.Length++;
                } else {
                    if (curRange.Length > 0)
                        ranges.Add(curRange);

                    curRange = new RtpResendRange( cur, 1 );
                }
            }

            if (curRange.Length > 0) {
                ranges.Add(curRange);
            }

            return ranges.ToArray();
        }

        public void MarkSequenceNumberReceived(ushort seqNum)
        {
            // Remove on an absent key just returns false.
            mPackets.Remove(seqNum);
        }

        private Dictionary<UInt16, AFSRTPResendPacket> mPackets;

        private UInt16 mCurSeqNum;
        private UInt16 mPacketLatency;
    }

    /// <summary>
    /// LastResentSequenceNumber starts at the number itself, so the first check sees lastResent
    /// equal to seqNew and requests it as soon as the current number has moved past it.
    /// </summary>
    internal class AFSRTPResendPacket
    {
        public AFSRTPResendPacket(ushort seqNum)
        {
            mSeqNum = seqNum;
            mLastResentSeqNum = mSeqNum;
        }

        public UInt16 SequenceNumber
        {
            get { return mSeqNum; }
        }

        public UInt16 LastResentSequenceNumber
        {
            get { return mLastResentSeqNum; }
            set { mLastResentSeqNum = value; }
        }

        private UInt16 mSeqNum;
        private UInt16 mLastResentSeqNum;
    }

    /// <summary>
    /// Run of sequence numbers; Max is the exclusive end and wraps modulo 65536.
    /// </summary>
    internal struct RtpResendRange
    {
        public RtpResendRange(ushort location, ushort length)
        {
            Location = location;
            Length = length;
        }

        public RtpResendRange(ushort location) : this(location, 0) { }
        
        public UInt16 Location;
        public UInt16 Length;

        public UInt16 Max
        {
            get { return (UInt16)(Location + Length); }
        }

        public override string ToString()
        {
            // Prints the range {5, 3} as "{5, 3}".
            return String.Format(System.Globalization.CultureInfo.InvariantCulture, "{{{0}, {1}}}", Location, Length);
        }
    }

    /// <summary>
    /// Widens 32-bit RTP timestamps to 64 bits by counting rollovers, tracking the biggest
    /// timestamp seen in the current cycle.
    /// </summary>
    internal class RtpTimestampFixer
    {
        public ulong FullTimestampForTimestamp(uint timestamp)
        {
            // Trace: with biggest 0xFFFFFF00, timestamp 0x00000100 is smaller by at least 2^31, so
            // the count becomes 1, biggest becomes 0x100 and the result is 0x1_00000100.
            if( timestamp < mBiggestTimestamp && (mBiggestTimestamp - timestamp) >= 0x80000000 )
            {
                // They're enough apart that it's rollover, not jitter
                mBiggestTimestamp = timestamp;
                mRolloverCount += 1;
            }

            ulong result = (((ulong) mRolloverCount) << 32) | timestamp;

            // On the first packet biggest is simply set to the timestamp, whatever its value.
            if( timestamp > mBiggestTimestamp || !mGotFirstPacket )
            {
                // Continuing the trace, a late 0xFFFFFF80 exceeds biggest 0x100 by at least 2^31,
                // giving 0x1_FFFFFF80 minus 2^32 = 0xFFFFFF80, and biggest stays 0x100.
                if( (timestamp - mBiggestTimestamp) >= 0x80000000 && mGotFirstPacket )
                {
                    // It's a rollover that happens to follow a number that was still slightly 
                    // inside the last rollover range.
                    result -= 0x100000000;
                }
                else
                {
                    // It's unambiguous what rollover this is in, so we might as well increment
                    mBiggestTimestamp = timestamp;
                }
            }

            mGotFirstPacket = true;

            return result;
        }

        public static Boolean SeqNumLT(ushort a, ushort b)
        {
            // if A followed after B accounting for rollover, it must be greater
            ushort diff = (ushort) (a-b);
            // SeqNumLT(65530, 5): 65530 minus 5 is 65525, above 0x7FFF, so true and 65530 counts
            // as earlier; SeqNumLT(5, 65530) wraps to 11, false. Equal numbers give false.
            return diff > 0x7FFF;   
        }

        public static Boolean SeqNumGT(ushort a, ushort b)
        {
            return SeqNumLT(b, a);
        }

        private bool mGotFirstPacket;
        private uint mRolloverCount;
        private uint mBiggestTimestamp;
    }

    /// <summary>
    /// 32.32 fixed-point time: whole seconds in Integer, the fraction of a second scaled by 2^32 in
    /// Fraction.
    /// </summary>
    internal struct RtpTimeField
    {
        public RtpTimeField(TimeSpan span)
        {
            double timestamp = span.TotalSeconds;

            // Example: 1.5 seconds gives Integer 2208988801 and Fraction 0x80000000.
            double integer = (long)timestamp;
            double fraction = timestamp - integer;

            // Follow NTP adjustments in time - 0 is 1970, so adjust to NTP 1900 standard.
            integer += 2208988800;

            // This shifts a decimal point 32-bits over.
            fraction *= (double) 0x100000000;

            Integer = (uint) integer;
            Fraction = (uint) fraction;
        }    
            
        public uint Integer;
        public uint Fraction;

        public TimeSpan Time
        {
            get
            {
                double timestamp = 0;
                timestamp += ((double) Fraction / (double) 0x100000000);
                timestamp += (double) Integer;
                // Time reverses the conversion, so the example above gives back 1.5 seconds.
                timestamp -= 2208988800;

                TimeSpan span = TimeSpan.FromSeconds(timestamp);

                return span;
            }
        }
    }
}
