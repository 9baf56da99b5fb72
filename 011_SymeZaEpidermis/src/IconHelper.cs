using System;
using System.Drawing;

namespace SymeZa.Epidermis
{
    public static class IconHelper
    {
        /// <summary>
        /// The large icon that the shell shows for a file; null if the file has none or can't be
        /// read.
        /// </summary>
        public static Icon ExtractLargeIcon(string path)
        {
            try
            {
                return Icon.ExtractAssociatedIcon(path);
            }
            catch (Exception e)
            {
                Logger.Write("Exception extracting the icon of {0}: {1}", path, e);
                return null;
            }
        }
    }
}
