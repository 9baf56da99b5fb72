using System.Windows.Media;

namespace SymeZa.Epidermis
{
    public static class BrushExtensions
    {
        /// <summary>
        /// A brush of the colour written as "#RRGGBB" (or "#AARRGGBB"); a malformed string throws.
        /// </summary>
        public static SolidColorBrush SolidColorFromHex(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }
}
