/*
 * Base for RTP listeners. It takes each datagram that reaches HandlePacket and parses its
 * four-byte header. Anything with no header, or with a payload type the subclass rejects, is
 * logged and dropped. The rest goes to the subclass's three-argument HandlePacket, along with the
 * parsed header and the full, unchanged bytes.
 */
using System.Net;

namespace SymeZa.AirTunes.Net
{
    internal abstract class RtpConnection: UdpConnection
    {
        protected RtpConnection()
        {
        }

        protected override void HandlePacket(IPEndPoint remoteEndPoint, byte[] packetData)
        {
            RtpHeader header = RtpHeader.PacketFromData(packetData);
            // RtpHeader.PacketFromData gives null for datagrams shorter than four bytes. The
            // length and the first two bytes are logged in hex to help diagnose them.
            if (header == null)
            {
                Logger.Write("Received RTP packet with invalid header ({0})", GetType());
                if (packetData != null)
                {
                    Logger.Write("Some details: {0} {1:X} {2:X}",
                                 packetData.Length,
                                 (packetData.Length >= 1) ? packetData[0] : 0,
                                 (packetData.Length >= 2) ? packetData[1] : 0);
                }
                else
                {
                    Logger.Write("NULL packet.");
                }
            }
            else
            {
                Logger.Write("Received RTP packet with payload ({0})", header.PayloadType);
                if (AcceptsPayloadType(header.PayloadType))
                {
                    HandlePacket(remoteEndPoint, header, packetData);
                }
                else
                {
                   Logger.Write("Received RTP packet with unacceptable payload ({0})", header.PayloadType);
                }
            }
        }

        /// <summary>
        /// Called only for packets whose payload type AcceptsPayloadType approved. packetData still
        /// begins with the header bytes.
        /// </summary>
        protected abstract void HandlePacket(IPEndPoint remoteEndPoint, RtpHeader header, byte[] packetData);
        protected abstract bool AcceptsPayloadType(byte payloadType);
    }
}
