namespace SymeZa.AirTunes.Net
{
    /// <summary>
    /// packet type signatures
    /// </summary>
    public enum RtpPacketType
    {
        /// <summary>
        /// Value used to recognize audio packets.
        /// </summary>
        AudioPacket = 1,
    }
}
