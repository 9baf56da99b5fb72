namespace SymeZa.Epidermis
{
    /// <summary>
    /// A source of the level that AudioMeters shows.
    /// </summary>
    public interface IMeterDataProvider
    {
        /// <summary>
        /// Average of both channels, from 0 (silence) to about 1 (full scale).
        /// </summary>
        float GetStereoLevel();
    }
}
