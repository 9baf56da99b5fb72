/*
 * Enumerates connection states, with seven distinct values numbered zero through six.
 */
namespace SymeZa.AirTunes
{
    public enum ConnectionState
    {
        Disconnected,  // closed cleanly
        WaitingForDisconnect,
        Connected,
        WaitingForConnect,
        BypassConnected,  // open after connect failure
        Disabled,
        _ReverseConnectPending,
        /// <summary>
        /// These last three are aliases that reuse the waiting states' values rather than adding
        /// new numbers.
        /// </summary>
        Connecting = WaitingForConnect,
        _Connecting = WaitingForConnect,
        Disconnecting = WaitingForDisconnect
    }
}
