using System;

namespace SymeZa.Neurotransmitter.PList
{
    /// <summary>
    /// Some utilities that are just handy when working with plists.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Returns chars spaces; zero or a negative count gives an empty string.
        /// </summary>
        static string GetSpaces(int chars)
        {
            string spacesString = String.Empty;
            for (int i = 0; i < chars; i++)
            {
                spacesString += ' ';
            }
            return spacesString;
        }

        /// <summary>
        /// Indents all lines (that are lines, eg separated by <see cref="Environment.NewLine"/>) of a given string by four spaces.
        /// </summary>
        /// <param name="lines">Strings on which to operate.</param>
        /// <returns>Indented representation of string.</returns>
        public static string IndentAllLines(string lines)
        {
            return IndentAllLines(lines, 4);
        }

        /// <summary>
        /// Indents all lines (that are lines, eg separated by <see cref="Environment.NewLine"/>) of a given string.
        /// </summary>
        /// <param name="lines">Strings on which to operate.</param>
        /// <param name="chars">Number of characters by which to indent.</param>
        /// <returns>Indented representation of string.</returns>
        public static string IndentAllLines(string lines, int chars)
        {
            string indent = GetSpaces(chars);
            // Prefixes the first line and every line after Environment.NewLine; a bare "\n" is not
            // matched. "a\r\nb" with 4 becomes "    a\r\n    b".
            indent += lines.Replace(Environment.NewLine, Environment.NewLine + GetSpaces(chars));
            // Drops the indent left after a trailing newline, and also any trailing spaces the
            // input already had.
            return indent.TrimEnd(new char[] { ' ' });
        }
    }
}
