namespace SymeZa.AirTunes
{
    /// <summary>
    /// What a remote speaker takes, as its announcement tells: the form its audio packets are sent in.
    /// </summary>
    public class RemoteSpeakerPersonality
    {
        public enum AudioFormatPersonalityValue
        {
            ALACAudioFormat,
            EncryptedALACAudioFormat,
            L16AudioFormat
        }

        public AudioFormatPersonalityValue AudioFormat { get; set; }
    }
}
