/*
 * Enumerates speaker authorization kinds, with Unknown as the zero default.
 */
namespace SymeZa.AirTunes
{
    public enum SpeakerAuthorizationType
    {
        Unknown,
        None,
        Password,
        Passcode,
        Pin
    }
}
