/*
 * Notification carrying only the sender; RtspConnection raises it once for each request it reads.
 */
namespace SymeZa.AirTunes.Server {
    public delegate void ReceivedPacket (object sender);
}
