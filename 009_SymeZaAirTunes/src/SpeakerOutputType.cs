/*
 * Enumerates speaker output kinds; Unknown is -1, so the zero default is Unplugged.
 */
namespace SymeZa.AirTunes
{
    public enum SpeakerOutputType
    {
        Unknown = -1,
        Unplugged,
        Analog,
        Digital
    }
}
