/*
 * Sends audio to one remote speaker over RTP, choosing the encoding of each packet from the
 * speaker's personality. The constructor connects right away, so the send methods assume an
 * established connection. Send failures are logged and swallowed rather than thrown, and the
 * connection takes no inbound traffic.
 */
using SymeZa.AirTunes.Statistics;

using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

namespace SymeZa.AirTunes.Net
{
    internal class AudioConnection : RtpConnection
    {
        /// <summary>
        /// Read on every send, so whichever AudioFormat value it holds at that moment decides the
        /// packet variant.
        /// </summary>
        RemoteSpeakerPersonality mPersonality;

        /// <summary>
        /// Connect runs inside the constructor, so a new instance is already bound to remoteAddr.
        /// </summary>
        public AudioConnection (IPEndPoint remoteAddr, RemoteSpeakerPersonality personality)
        {
            mPersonality = personality;

            Connect (remoteAddr);
        }

        public void SendPacket (RtpPacket packet)
        {
            DoSendPacket (packet);
        }
        
        /// <summary>
        /// Sends packets in list order. A failed packet is logged and does not stop the rest of the
        /// list.
        /// </summary>
        public void SendPacketList (IList<RtpPacket> packetList)
        {
            foreach (var packet in packetList) {
                DoSendPacket (packet);
            }
        }

        /// <summary>
        /// Encrypted ALAC and L16 each get their own payload. Any other format value falls back to
        /// the unencrypted data.
        /// </summary>
        void DoSendPacket (RtpPacket packet)
        {
            byte[] packetData;

            if (mPersonality.AudioFormat == RemoteSpeakerPersonality.AudioFormatPersonalityValue.EncryptedALACAudioFormat) {
                packetData = packet.EncryptedAudioData;
            } else if (mPersonality.AudioFormat == RemoteSpeakerPersonality.AudioFormatPersonalityValue.L16AudioFormat) {
                packetData = packet.L16AudioData;
            } else {
                packetData = packet.UnencryptedAudioData;
            }

            // Posted before the send, so the statistics count attempts, including those that later
            // fail.
            StatisticsManager.SharedManager ().PostEvent (StatisticsEvent.PacketSent, "Audio", this);

            // Stays -1 if Send throws, so the length-mismatch log below also fires after any
            // exception.
            int bytesSent = -1;
            try {
                bytesSent = Send (packetData, packetData.Length);
            } catch (SocketException ex) {
                // Error code 10035 is EAGAIN. This indicates that the socket would block if we actually sent a packet
                if (ex.NativeErrorCode.Equals (10035)) {
                    Logger.Write ("Still Connected, but the Send would block");
                } else {
                    Logger.Write ("Got exception {0} in DoSendPacket() with length {1}", ex, packetData.Length);
                }
            } catch (Exception ex) {
                Logger.Write ("Got exception {0} in DoSendPacket() with length {1}", ex, packetData.Length);
            }

            if (bytesSent != packetData.Length) {
                Logger.Write ("ERROR: tried to send packet {0} long, only sent {1}", packetData.Length, bytesSent);
            }

            return;
        }
        
        /// <summary>
        /// Unlike ControlConnection, which asks for 6001, this asks for no fixed port.
        /// </summary>
        protected override int PreferredPort {
            get {
                // choose one at random
                return -1;
            }
        }
        
        /// <summary>
        /// Inbound packets are ignored. AcceptsPayloadType below also rejects every type.
        /// </summary>
        protected override void HandlePacket (IPEndPoint remoteEndPoint, RtpHeader header, byte[] packetData)
        {
        }
        
        protected override bool AcceptsPayloadType (byte payloadType)
        {
            return false;
        }
    }
}
