/*
 * Maintains the shared RTP control channel: one instance per key in a static dictionary, started
 * as soon as it is built. AddPacketList records the newest audio timestamp and caches the sent
 * packets. Once that has happened, SendSync and SendSyncIfNecessary push timing to every
 * registered remote address and to every local speaker. HandlePacket answers resend requests from
 * remote speakers by replaying matching packets from the bounded cache. Address, local-speaker and
 * cache lists each have their own lock, and sync packets are suppressed until a timestamp exists.
 */
using System;
using System.Net;
using System.Threading;
using System.Collections.Generic;

using SymeZa.AirTunes.Statistics;

namespace SymeZa.AirTunes.Net
{
    internal class ControlConnection : RtpConnection
    {
        /// <summary>
        /// Filled lazily by SharedListener(key). An instance, once made, stays here for the life of
        /// the process.
        /// </summary>
        private static Dictionary<string, ControlConnection> mSharedListeners = new Dictionary<string, ControlConnection> ();

        /// <summary>
        /// Outbound sync packets use 0x54. Only 0x55 resend requests are accepted inbound, see
        /// AcceptsPayloadType.
        /// </summary>
        const byte kRTPSyncPayloadType = 0x54;
        const byte kRTPResendPayloadType = 0x55;

        // samples per second
        const uint kSyncInterval = 44100;

        /// <summary>
        /// Upper bound on cached packets for resends. The oldest are dropped first when new ones
        /// arrive.
        /// </summary>
        const int kRecoveryListSize = 1000;

        /// <summary>
        /// Timestamp carried by the previous sync. SendSyncIfNecessary compares it with mTimestamp
        /// to decide when the next sync is due.
        /// </summary>
        ulong mLastSyncTimestamp;
        /// <summary>
        /// Null until the first SendSync. After that it is advanced by sample count rather than
        /// read from the clock.
        /// </summary>
        TimeSpan? mLastSyncRTPTime = null;
        DateTime mLastSyncTimeDebug = DateTime.Now;

        /// <summary>
        /// Written by AddPacketList and read by the sync code. mHasTimestamp gates every send to an
        /// address.
        /// </summary>
        ulong mTimestamp;
        bool mHasTimestamp;

        List<RtpPacket> mRecoveryList;

        Dictionary<IPEndPoint, Speaker> mAddresses;
        List<LocalSpeaker> mLocalSpeakers;

        /// <summary>
        /// Private, so instances come only from SharedListener. Run is started before the
        /// constructor returns.
        /// </summary>
        private ControlConnection ()
        {
            mLastSyncTimestamp = 0;
            mTimestamp = 0;
            mHasTimestamp = false;

            mRecoveryList = new List<RtpPacket> ();

            mAddresses = new Dictionary<IPEndPoint, Speaker> ();
            mLocalSpeakers = new List<LocalSpeaker> ();

            Run ();
        }

        /// <summary>
        /// The first call for a key creates and starts the connection. Later calls return that same
        /// instance.
        /// </summary>
        static private ControlConnection SharedListener (string key)
        {
            if (!mSharedListeners.ContainsKey (key)) {
                mSharedListeners [key] = new ControlConnection ();
            }

            return mSharedListeners [key];
        }

        /// <summary>
        /// Every caller of this overload shares the single instance stored under one fixed key.
        /// </summary>
        static public ControlConnection SharedListener ()
        {
            return SharedListener ("Airfoil");
        }

        /// <summary>
        /// Clearing mLastSyncRTPTime makes the next SendSync re-anchor to RtpTiming.Now. Clearing
        /// mHasTimestamp stops sends to addresses until AddPacketList runs again.
        /// </summary>
        public void Reset ()
        {
            mLastSyncRTPTime = null;
            mLastSyncTimestamp = 0;
            mTimestamp = 0;
            mHasTimestamp = false;
        }

        /// <summary>
        /// Two seconds, which is 88200 samples at kSyncInterval.
        /// </summary>
        public static TimeSpan DefaultLatency { get { return TimeSpan.FromSeconds (2); } }

        /// <summary>
        /// Trims the oldest packets before appending. With 950 cached and 100 new: 1050 total,
        /// overflow 50, so 50 are removed and 1000 remain. Removal is capped at the current count,
        /// so a single batch larger than 1000 is kept whole.
        /// </summary>
        public void AddPacketList (IList<RtpPacket> extraPacketList, ulong finalTimestamp)
        {
            lock (mRecoveryList) {
                int amountToInsert = mRecoveryList.Count + extraPacketList.Count;
                if (amountToInsert > kRecoveryListSize) {
                    int overflow = amountToInsert - kRecoveryListSize;
                    int amountToRemove = Math.Min (overflow, mRecoveryList.Count);
                    mRecoveryList.RemoveRange (0, amountToRemove);
                }
                mRecoveryList.AddRange (extraPacketList);
            }

            mTimestamp = finalTimestamp;
            // Makes the mTimestamp write visible before the flag, so a reader that sees
            // mHasTimestamp true also sees the new timestamp.
            Thread.MemoryBarrier ();
            mHasTimestamp = true;
        }

        /// <summary>
        /// Replaces any speaker already stored for that endpoint and immediately sends it a first
        /// sync, with the extension bit set, when a timestamp is known.
        /// </summary>
        public void AddAddress (IPEndPoint remoteAddr, Speaker speaker)
        {
            lock (mAddresses) {
                mAddresses [remoteAddr] = speaker;
                SendSyncToAddress (remoteAddr, true);
            }
        }

        public void AddLocal (LocalSpeaker localSpeaker)
        {
            lock (mLocalSpeakers) {
                mLocalSpeakers.Add (localSpeaker);
            }
        }

        public void RemoveAddress (IPEndPoint remoteAddr)
        {
            lock (mAddresses) {
                mAddresses.Remove (remoteAddr);
            }
        }

        public void RemoveLocal (LocalSpeaker localSpeaker)
        {
            lock (mLocalSpeakers) {
                mLocalSpeakers.Remove (localSpeaker);
            }
        }

        /// <summary>
        /// Advances the RTP time by the samples elapsed since the last sync. A diff of 44100 adds
        /// 44100 * 10,000,000 / 44100 = 10,000,000 ticks, exactly one second. The first call
        /// anchors to the current clock instead.
        /// </summary>
        public void SendSync ()
        {
            // Unsigned subtraction. After Reset, mLastSyncTimestamp is 0, so diff equals the whole
            // timestamp.
            ulong diff = mTimestamp - mLastSyncTimestamp;
            if (mLastSyncRTPTime == null) {
                mLastSyncRTPTime = RtpTiming.Now;
            } else {
                // To the tick: TimeSpan.FromSeconds rounds to the millisecond, which ran the clock 0.3 ms a second fast.
                mLastSyncRTPTime = mLastSyncRTPTime + TimeSpan.FromTicks((long)Math.Round((double)diff * TimeSpan.TicksPerSecond / kSyncInterval));
            }

            Logger.Write ("Sending sync {0} ({1}) (time since last: {2})", mTimestamp, diff, DateTime.Now - mLastSyncTimeDebug);

            Logger.Write ("Sync is at {0}, but we're really at {1} (diff: {2}).", mLastSyncRTPTime, RtpTiming.Now, mLastSyncRTPTime - RtpTiming.Now);

            TimeSpan syncDiff = (mLastSyncRTPTime.Value - RtpTiming.Now);
            // Computed time more than a second away from the real clock, in either direction, is
            // discarded and snapped to now.
            if (Math.Abs (syncDiff.TotalSeconds) > 1) {
                Logger.Write ("Syncs floated: Sync at {0}, timing at {1}, diff: {2}. Jumping", mLastSyncRTPTime, RtpTiming.Now, mLastSyncRTPTime - RtpTiming.Now);
                mLastSyncRTPTime = RtpTiming.Now;
            }

            mLastSyncTimeDebug = DateTime.Now;
            // mLastSyncTimestamp is updated only after every address and local speaker has been
            // sent the same timestamp.
            lock (mAddresses) {
                foreach (var entry in mAddresses) {
                    SendSyncToAddress (entry.Key, false);
                }

                SyncLocal (mTimestamp);

                mLastSyncTimestamp = mTimestamp;
            }
        }

        /// <summary>
        /// Local speakers are given a play position DefaultLatency behind the newest timestamp:
        /// 100000 - 88200 = 11800. Because the subtraction is unsigned, a timestamp below 88200
        /// wraps around. Only SendSync calls this, after mLastSyncRTPTime has been set.
        /// </summary>
        private void SyncLocal (ulong timestamp)
        {
            var timeToPlay = timestamp - (ulong)(kSyncInterval * DefaultLatency.TotalSeconds);
            var timeToPlayRTP = mLastSyncRTPTime.Value;

            lock (mLocalSpeakers) {
                foreach (var speaker in mLocalSpeakers) {
                    speaker.SetNowPlayingTimestamp (timeToPlay, timeToPlayRTP);
                }
            }
        }

        /// <summary>
        /// Fires once at least one second of audio (44100 samples) has been added since the last
        /// sync.
        /// </summary>
        public void SendSyncIfNecessary ()
        {
            if (mTimestamp - mLastSyncTimestamp >= kSyncInterval) {
                SendSync ();
            }
        }

        /// <summary>
        /// NowTimestamp lies latency seconds of samples behind NextTimestamp. With timestamp 500000
        /// and 2 s latency it is 500000 - 88200 = 411800. Both values are truncated to 32 bits.
        /// </summary>
        SyncPacket BuildSyncPacket (ulong timestamp, TimeSpan latency, bool first)
        {
            var header = new RtpHeader ();
            header.PayloadType = kRTPSyncPayloadType;
            header.Marker = true;

            // I don't know how this integer is calculated
            header.SequenceNumber = 7;

            // goes with the above magical number
            if (first) {
                header.Extension = true;
            }

            var packet = new SyncPacket (header);

            packet.NowTimestamp = (uint)(timestamp) - (uint)(kSyncInterval * latency.TotalSeconds);
            packet.NextTimestamp = (uint)timestamp;

            packet.CurrentTime = new RtpTimeField (RtpTiming.Now);

            return packet;
        }

        /// <summary>
        /// Callers hold the mAddresses lock, and the address must already be in the dictionary,
        /// because the indexer throws for a missing key. A remote speaker's extra latency is
        /// subtracted: 0.5 s leaves 1.5 s, so NowTimestamp is 66150 samples behind. A value beyond
        /// 10 s is logged but still used.
        /// </summary>
        private void SendSyncToAddress (IPEndPoint address, bool first)
        {
            if (!mHasTimestamp) {
                return;
            }

            TimeSpan latencyAdjust = new TimeSpan (0);
            if (mAddresses [address] as RemoteSpeaker != null) {
                latencyAdjust = (mAddresses [address] as RemoteSpeaker).ControlConnectionExtraLatency;
                if (Math.Abs (latencyAdjust.TotalSeconds) > 10) {
                    Logger.Write ("Bad latency adjust value {0} for {1} {2}", latencyAdjust, address, mAddresses [address]);
                }
            }

            byte[] packetData = BuildSyncPacket (mTimestamp, DefaultLatency - latencyAdjust, first).PacketData;
            // Send failures are logged and not rethrown, so one unreachable address does not stop
            // syncs to the others.
            try {
                Send (packetData, address);
            } catch (Exception ex) {
                Logger.Write ("Exception while sending sync packet: {0}", ex);
            }
        }

        /// <summary>
        /// A request is answered only if it has the marker bit, an 8-byte body, a registered
        /// endpoint and a RemoteSpeaker behind it. Cached packets whose sequence number lies in
        /// [first, first+count) are resent through that speaker. The range is computed in int, so
        /// it does not wrap at 65535.
        /// </summary>
        protected override void HandlePacket (IPEndPoint remoteEndPoint, RtpHeader header, byte[] packetData)
        {
            if (!header.Marker) {
                Logger.Write ("Control connection: rejected packet");
                return;
            }

            ResendPacket resendPacket = ResendPacket.PacketFromData (header, packetData);
            if (resendPacket == null) {
                Logger.Write ("Got malformed recovery packet from {0}", remoteEndPoint);
                return;
            }

            lock (mAddresses) {
                Speaker speaker;
                try {
                    speaker = mAddresses [remoteEndPoint];
                } catch (KeyNotFoundException) {
                    Logger.Write ("Got recovery packet for unknown address {0}", remoteEndPoint);
                    return;
                }

                // If it's not a remote speaker, it's dropping 100% of packets and doesn't
                // need to be resent
                if (!(speaker is RemoteSpeaker)) {
                    Logger.Write ("Got recovery packet from non-remote speaker {0}", speaker);
                    return;
                }

                ushort firstSeqNum = resendPacket.MissedSeqNum;
                ushort count = resendPacket.Count;

                Logger.Write ("Got recovery packet from {0}({3}), requesting sequence number {1} count {2}", remoteEndPoint, firstSeqNum, count, speaker);
                // This is a dirty loop, but it should be true
                for (int i = 0; i < count; ++i) {
                    StatisticsManager.SharedManager ().PostEvent (StatisticsEvent.PacketReceived, "Audio", remoteEndPoint);
                    StatisticsManager.SharedManager ().PostEvent (StatisticsEvent.PacketReceived, "Audio recovery timing", remoteEndPoint);
                }

                // Lowest and highest cached sequence numbers. They are used only in the miss log
                // below.
                ushort MIN = 65535;
                ushort MAX = 0;
                uint foundSoFar = 0;
                
                lock (mRecoveryList) {
                    foreach (RtpPacket cachedPacket in mRecoveryList) {
                        // The sequence number sits at bytes 2 and 3 of the unencrypted packet data
                        // and is swapped before comparing.
                        ushort currentPacketNumber = BitConverter.ToUInt16 (cachedPacket.UnencryptedAudioData, 2);
                        Endian.Swap (ref currentPacketNumber);
                        
                        MIN = Math.Min (MIN, currentPacketNumber);
                        MAX = Math.Max (MAX, currentPacketNumber);
                        
                        if (currentPacketNumber >= firstSeqNum && currentPacketNumber < firstSeqNum + count) {
                            Logger.Write ("Found sequence number {0} in cache, sending it.", currentPacketNumber);
                            (speaker as RemoteSpeaker).ControlConnectionResendPacket (cachedPacket);
                            foundSoFar += 1;
                        }
                    }
                }
                
                // Also logs when the cache holds more matches than were requested, since any
                // inequality triggers it.
                if (foundSoFar != count) {
                    Logger.Write ("Missed packets: couldn't find some requested packets, min seq num examined: {0}, max: {1}. Looking for {2}, {3}", MIN, MAX, firstSeqNum, count);
                }
            }
        }

        protected override bool AcceptsPayloadType (byte payloadType)
        {
            return payloadType == kRTPResendPayloadType;
        }

        /// <summary>
        /// Fixed local port, unlike AudioConnection, which requests none.
        /// </summary>
        protected override int PreferredPort { get { return 6001; } }
    }
}
