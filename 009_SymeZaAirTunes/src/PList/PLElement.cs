/*
 * Declares a plist element exposing its element name and string form.
 */
namespace SymeZa.AirTunes.PList
{
    public interface PLElement
    {
        string ElementName { get; }

        string ElementString { get; }
    }
}
