/*
 * Names ten kinds of audio destination as enum values numbered zero through nine.
 */
namespace SymeZa.AirTunes
{
    public enum AudioDestinationType
    {
        Local,
        Remote,
        Group,
        Bluetooth,
        Chromecast,
        Airfoil,
        AirReceiver,
        AirPlay,
        RemoteMic,
        PCSpeakers
    }
}
