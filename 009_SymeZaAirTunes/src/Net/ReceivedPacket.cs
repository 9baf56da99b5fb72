namespace SymeZa.AirTunes.Net
{
    /// <summary>
    /// The delegate that each input socket is required to supply      
    /// </summary>
    delegate void ReceivedPacket(object sender);
}
