/*
 * Answers timing requests on one shared UDP listener. Packets with payload type 0x52 and the
 * marker bit set, exactly 32 bytes long, are echoed back with payload type 0x53. In the reply, the
 * peer's send time moves into the reference slot, and the local receive time goes into both the
 * received and send slots. Local times come from RtpTiming.Now, so they count from this process's
 * start plus the 1900 offset. Every handled packet is also posted to StatisticsManager.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;

using SymeZa.AirTunes.Statistics;

// TIMING PACKET
/*
    80 D2 LL LL - RTP Header - L is (decimal) packet number, starting from zero

    sender
    9A 50 AF EF    00 02 19 D8 - Timestamp
    00 00 00 00    00 00 00 00 - reference time (used to calculate round trip time)
    00 00 00 00    00 00 00 00 - received time - 
    C5 06 95 B0    EF BD 58 35 - send time (SRV_25)

    server
 *                   0  1  2  3  4  5  6  7  8  9  a  b  c  d  e  f  
 *                 +---+---+---+---+---+---+---+---+---+---+---+---+ 
 *  00-0f                                                            
 *  00             |0 1 0 1 0 0 0 1|1 1 0 1 0 0 1 1|               |
 *                 --+---+---+---+---+---+---+---+---+---+---+---+  
 *  10             |                                               |
 *                 +                                               +
 *  20             |                 Timestamp                     |
 *                 +                                               +
 *  30             |                                               |
 *                 +---+---+---+---+---+---+---+---+---+---+---+---+ 
 *                                                                  
 *  00-0f                                                            
 *  00             |0 1 0 1 0 0 1 1|1 1 0 1 0 0 1 1|               |
 *                 --+---+---+---+---+---+---+---+---+---+---+---+  
 *  10             |                                               |
 *                 +                                               +
 *  20             |                 Timestamp                     |
 *                 +                                               +
 *  30             |                                               |
 *                 --+---+---+---+---+---+---+---+---+---+---+---+---+ 
 *  40             |        Zero                   |               |
 *                 --+---+---+---+---+---+---+---+                   
 *  50             |                 Reference Timestamp           |
 *                 --+---+---+---+---+---+---+---+---+---+---+---+---+ 
 *  60             |        Zero                   |               |
 *                 --+---+---+---+---+---+---+---+                   
 *  70             |                 Receive Timestamp             |
 *                 --+---+---+---+---+---+---+---+---+---+---+---+---+ 
 *  80             |        Zero                   |               |
 *                 --+---+---+---+---+---+---+---+                   
 *  90             |                    Send Timestamp             |
 *                 +---+---+---+---+---+---+---+---+---+---+---+---+ 
 *  a0 (short)
 *                 +---+---+---+---+---+---+---+---+---+---+---+---+ 
 */


namespace SymeZa.AirTunes.Net
{
    internal class TimingListener: RtpConnection
    {
        /// <summary>
        /// Holds one listener per key, created on first request.
        /// </summary>
        private static Dictionary<string, TimingListener> mSharedListeners = new Dictionary<string, TimingListener>();

        private static TimingListener SharedListener(string key)
        {
            if (!mSharedListeners.ContainsKey(key))
            {
                mSharedListeners[key] = new TimingListener();
            }
            return mSharedListeners[key];
        }

        /// <summary>
        /// Every caller gets the same instance, so the listener and its port are set up once per
        /// process.
        /// </summary>
        public static TimingListener SharedListener()
        {
            return SharedListener("Airfoil");
        }

        private TimingListener()
        {
            // Run is called from the constructor, so it executes during the first SharedListener
            // call.
            Run();
        }

        protected override void HandlePacket(IPEndPoint remoteEndPoint, RtpHeader header, byte[] packetData)
        {
            // Packets that passed the payload-type filter but lack the marker bit are only logged
            // and dropped.
            if (!header.Marker)
            {
                Logger.Write("Timing listener: rejected packet");
            }
            else
            {
                StatisticsManager.SharedManager().PostEvent(StatisticsEvent.PacketReceived, "Timing", remoteEndPoint.Address);

                Logger.Write("Timing listener received packet from {0}", remoteEndPoint);

                // Captured before parsing and logging, so the reply's receive time sits as close
                // to arrival as this method allows.
                RtpTimeField receivedTime = new RtpTimeField(RtpTiming.Now);

                TimingPacket receivedPacket = TimingPacket.PacketFromData(header, packetData);
                Logger.Write("Received Packet: {0}", receivedPacket);

                // PacketFromData returns null unless the datagram is exactly 32 bytes; such
                // packets get no reply.
                if (receivedPacket == null)
                {
                    return;
                }

                // This is the same object as receivedPacket, not a copy. The reply is built by
                // overwriting the parsed fields in place, and the timestamp and sequence number
                // are echoed unchanged.
                TimingPacket packetToSend = receivedPacket;
                // Order matters here. ReferenceTime must take the peer's send time before SentTime
                // is overwritten, otherwise the peer's original value would be lost.
                packetToSend.ReferenceTime = packetToSend.SentTime;
                packetToSend.ReceivedTime = receivedTime;
                packetToSend.SentTime = receivedTime;

                // Send packet back

                header.PayloadType = kRTPTimingPayloadSendType;
                // The header changed just above is the same object TimingPacket holds. So
                // PacketData now writes payload type 0x53, keeping the original marker bit and
                // sequence number.
                byte[] packetToSendData = packetToSend.PacketData;

                int bytesSent = Send(packetToSendData, remoteEndPoint);
                // A short send is only logged; the packet is not retried.
                if (bytesSent != packetToSendData.Length)
                {
                    Logger.Write("Timing packet didn't send packets correctly {0} vs {1}", packetData.Length, bytesSent); 
                }
            }
        }

        /// <summary>
        /// With the marker bit set, byte 1 of a reply goes out as 0xD3.
        /// </summary>
        const byte kRTPTimingPayloadSendType = 0x53; // 83
        const byte kRTPTimingPayloadRecvType = 0x52; // 82

        /// <summary>
        /// Only requests (0x52) pass RtpConnection's filter; everything else is logged there and
        /// dropped.
        /// </summary>
        protected override bool AcceptsPayloadType(byte payloadType)
        {
            return payloadType == kRTPTimingPayloadRecvType;
        }

        protected override int PreferredPort
        {
            get
            {
                return 6002;
            }
        }
    }
}
