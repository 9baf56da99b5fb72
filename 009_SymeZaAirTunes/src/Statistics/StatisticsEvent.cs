/*
 * Names four statistics events: requests sent, replies received, packets sent and received.
 */
namespace SymeZa.AirTunes.Statistics
{
    enum StatisticsEvent
    {
        RequestSent,
        ReplyReceived,
        PacketSent,
        PacketReceived
    }
}
