/*
 * Serializes track metadata into one DAAP container block coded "dmap.listingitem". Each map entry
 * whose key DAAPTypes labels "string" becomes a child string block under that key's code. Every
 * other key, including names not in the table, is logged and left out, so an empty or fully
 * rejected map yields an empty container. The three key constants are all string-typed table
 * names.
 */
using System.Collections.Generic;

using SymeZa.AirTunes.Daap;

namespace SymeZa.AirTunes.Net
{
    internal class MetadataSerializer
    {
        private MetadataSerializer ()
        {
        }

        public const string ArtistKey = "daap.songartist";
        public const string TitleKey = ("dmap.itemname");
        public const string AlbumKey = "daap.songalbum";

        public static byte[] DataForMetadata (Dictionary<string, string> md)
        {
            var blocks = new List<DaapBlock>();

            foreach (var entry in md) {
                var type = DAAPTypes.DataTypeForName(entry.Key);
                // Only string types are encoded; track information is all strings
                if (type != "string") {
                    Logger.Write ("Unknown type {0} for key {1} when encoding metadata", type, entry.Key);
                    continue;
                }

                // A key that reached this point was found in the table, so its code is never the 0
                // that IDForName gives for a miss.
                var code = DAAPTypes.IDForName(entry.Key);
                blocks.Add (new DaapStringBlock(code, entry.Value));
            }

            var block = new DaapContainerBlock (DAAPTypes.IDForName ("dmap.listingitem"), blocks);

        return block.Data;
        }
    }
}
