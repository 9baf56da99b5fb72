/*
 * A plain data holder: a packet type plus three optional audio byte buffers, with no behaviour.
 */
namespace SymeZa.AirTunes.Net
{
    public class RtpPacket
    {
        public RtpPacketType PacketType;
        public byte[] UnencryptedAudioData;
        public byte[] EncryptedAudioData;
        public byte[] L16AudioData;
    }
}
