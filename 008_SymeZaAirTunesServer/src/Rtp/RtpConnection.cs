/*
 * Base for the RTP UDP connections: each datagram's RTP header is parsed, and packets with an
 * unreadable header or a payload type the subclass rejects are logged and dropped, while the rest
 * go to the subclass's two-argument HandlePacket.
 */
using System.Net.Sockets;

namespace SymeZa.AirTunes.Server.Rtp
{
    internal abstract class RtpConnection : UdpConnection
    {
        protected RtpConnection(IPNetworking.SyncCloseSignaler closeSignaler, AddressFamily family)
            : base(closeSignaler, family)
        {
        }

        protected override void HandlePacket(byte [] packetData) {
            RtpHeader header = RtpHeader.PacketFromData(packetData);

            if ( header == null ) {
                Logger.SharedLogger.Write("Received RTP packet with invalid header");

                if (packetData != null) {
                    // Logs the length and first two bytes in hex, using 0 for bytes a short packet
                    // lacks.
                    Logger.SharedLogger.Write("Some details: {0} {1:X} {2:X}", 
                        packetData.Length, 
                        packetData.Length >=1? packetData[0] : 0x00, 
                        packetData.Length >= 2 ? packetData[1] : 0x00);
                } 
                else {
                    Logger.SharedLogger.Write("NULL packet.");
                }

                return;
            }

            if (AcceptsPayloadType(header.PayloadType)) {
                HandlePacket(header, packetData);
            }
            else {
                Logger.SharedLogger.Write("Received RTP packet with unacceptable payload ({0})", header.PayloadType);
            }
        }

        protected abstract void HandlePacket(RtpHeader header, byte [] packetData);

        /// <summary>
        /// Filter consulted before dispatch.
        /// </summary>
        protected abstract bool AcceptsPayloadType(byte payloadType);
    }
}
