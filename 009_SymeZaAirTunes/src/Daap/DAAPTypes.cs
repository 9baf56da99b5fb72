/*
 * Maps DAAP content codes (four characters packed into a 32-bit integer) to a value-type label and
 * a dotted name, using one static table. Three public lookups run a linear scan over that table:
 * by name for the type label or the code, and by code for the name. The scan stops at the first
 * match, so table order decides which entry answers. A miss gives an empty string or 0 instead of
 * null, and MetadataSerializer relies on that when it checks the type of each metadata key.
 */
using System;

namespace SymeZa.AirTunes.Daap
{

    internal class DAAPTypes
    {
        /// <summary>
        /// Packs four characters big-endian, first character in the high byte; 'm','i','n','m'
        /// gives 0x6D&lt;&lt;24 | 0x69&lt;&lt;16 | 0x6E&lt;&lt;8 | 0x6D = 0x6D696E6D.
        /// </summary>
        public static uint IntFromChars (char[] chars)
        {
            // Any other length yields 0, the same value IDForName returns for an unknown name, so
            // a caller cannot tell the two cases apart.
            if (chars.Length != 4)
                return 0;

            return ((uint)chars [0]) << 24 | ((uint)chars [1]) << 16 | ((uint)chars [2]) << 8 | (uint)chars [3];
        }

        /// <summary>
        /// Built once when the type is first used, by calling IntFromChars for each entry. The type
        /// labels in use are "int", "long", "short", "byte", "string", "list", "version" and
        /// "date". Because lookups return the first match, an entry listed again later never
        /// answers, as with the second mdcl row, which repeats the first.
        /// </summary>
        private static NameMapEntry[] gNameMap = new NameMapEntry[] {
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'c', 't', 'c' }), "int", "unknown.playlistcount"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'u', 's', 'r' }), "int", "unknown.serverrevision"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'd', 'c', 'l' }), "list", "dmap.dictionary"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 't', 't' }), "int", "dmap.status"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'i', 'i', 'd' }), "int", "dmap.itemid"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'i', 'n', 'm' }), "string", "dmap.itemname"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'i', 'k', 'd' }), "byte", "dmap.itemkind"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'p', 'e', 'r' }), "long", "dmap.persistentid"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'c', 'o', 'n' }), "list", "dmap.container"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'c', 't', 'i' }), "int", "dmap.containeritemid"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'p', 'c', 'o' }), "int", "dmap.parentcontainerid"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 't', 's' }), "string", "dmap.statusstring"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'i', 'm', 'c' }), "int", "dmap.itemcount"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'r', 'c', 'o' }), "int", "dmap.returnedcount"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 't', 'c', 'o' }), "int", "dmap.specifiedtotalcount"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'l', 'c', 'l' }), "list", "dmap.listing"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'l', 'i', 't' }), "list", "dmap.listingitem"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'b', 'c', 'l' }), "list", "dmap.bag"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'd', 'c', 'l' }), "list", "dmap.dictionary"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 'r', 'v' }), "list", "dmap.serverinforesponse"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 'a', 'u' }), "int", "dmap.authenticationmethod"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 'l', 'r' }), "byte", "dmap.loginrequired"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 'p', 'r', 'o' }), "version", "dmap.protocolversion"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'a', 'p', 'r', 'o' }), "version", "daap.protocolversion"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 'a', 'l' }), "byte", "dmap.supportsuatologout"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 'u', 'p' }), "byte", "dmap.supportsupdate"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 'p', 'i' }), "byte", "dmap.supportspersistentids"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 'e', 'x' }), "byte", "dmap.supportsextensions"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 'b', 'r' }), "byte", "dmap.supportsbrowse"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 'q', 'y' }), "byte", "dmap.supportsquery"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 'i', 'x' }), "byte", "dmap.supportsindex"
            ),
            new NameMapEntry (
                IntFromChars (new char[] { 'm', 's', 'r', 's' }), "byte", "dmap.supportsresolve"
            ),
            new NameMapEntry(
                IntFromChars (new char[] { 'm', 's', 't', 'm' }), "int", "dmap.timeoutinterval"
            ),
            new NameMapEntry(
                IntFromChars (new char[] { 'm', 's', 'd', 'c' }), "int", "dmap.databasescount"
            ),
            new NameMapEntry(
                IntFromChars (new char[] { 'm', 'c', 'c', 'r' }), "list", "dmap.contentcodesresponse"
            ),
            new NameMapEntry(
                IntFromChars (new char[] { 'm', 'c', 'n', 'm' }), "int", "dmap.contentcodesnumber"
            ),
            new NameMapEntry(
                IntFromChars (new char[] { 'm', 'c', 'n', 'a' }), "string", "dmap.contentcodesname"
            ),
            new NameMapEntry(
                IntFromChars (new char[] { 'm', 'c', 't', 'y' }), "short", "dmap.contentcodestype"
            ),
            new NameMapEntry(
                IntFromChars (new char[] { 'm', 'l', 'o', 'g' }), "list", "dmap.loginresponse"
            ),
            new NameMapEntry(
                IntFromChars (new char[] { 'm', 'l', 'i', 'd' }), "int", "dmap.sessionid"
            ),
            new NameMapEntry(
                IntFromChars (new char[] { 'm', 'u', 'p', 'd' }), "list", "dmap.updateresponse"
            ),
            new NameMapEntry(
                IntFromChars (new char[] { 'm', 's', 'u', 'r' }), "int", "dmap.serverrevision"
            ),
            new NameMapEntry(
                IntFromChars (new char[] { 'm', 'u', 't', 'y' }), "byte", "dmap.updatetype"
            ),
            new NameMapEntry(
                IntFromChars (new char[] { 'm', 'u', 'd', 'l' }), "list", "dmap.deletedidlisting"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'v', 'd', 'b' }), "list", "daap.serverdatabases"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'b', 'r', 'o' }), "list", "daap.databasebrowse"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'b', 'a', 'l' }), "list", "daap.browsealbumlistung"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'b', 'a', 'r' }), "list", "daap.browseartistlisting"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'b', 'c', 'p' }), "list", "daap.browsecomposerlisting"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'b', 'g', 'n' }), "list", "daap.browsegenrelisting"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'd', 'b', 's' }), "list", "daap.databasesongs"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'a', 'l' }), "string", "daap.songalbum"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'a', 'r' }), "string", "daap.songartist"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'b', 't' }), "short", "daap.songsbeatsperminute"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'b', 'r' }), "short", "daap.songbitrate"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'c', 'm' }), "string", "daap.songcomment"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'c', 'o' }), "byte", "daap.songcompilation"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'd', 'a' }), "date", "daap.songdateadded"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'd', 'm' }), "date", "daap.songdatemodified"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'd', 'c' }), "short", "daap.songdisccount"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'd', 'n' }), "short", "daap.songdiscnumber"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'd', 'b' }), "byte", "daap.songdisabled"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'e', 'q' }), "string", "daap.songeqpreset"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'f', 'm' }), "string", "daap.songformat"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'g', 'n' }), "string", "daap.songgenre"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'd', 't' }), "string", "daap.songdescription"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'r', 'v' }), "byte", "daap.songrelativevolume"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 's', 'r' }), "int", "daap.songsamplerate"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 's', 'z' }), "int", "daap.songsize"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 's', 't' }), "int", "daap.songstarttime"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 's', 'p' }), "int", "daap.songstoptime"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 't', 'm' }), "int", "daap.songtime"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 't', 'c' }), "short", "daap.songtrackcount"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 't', 'n' }), "short", "daap.songtracknumber"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'u', 'r' }), "byte", "daap.songuserrating"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'y', 'r' }), "short", "daap.songyear"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'd', 'k' }), "byte", "daap.songdatakind"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 's', 'u', 'l' }), "string", "daap.songdataurl"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'p', 'l', 'y' }), "list", "daap.databaseplaylists"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'b', 'p', 'l' }), "byte", "daap.baseplaylist"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'p', 's', 'o' }), "list", "daap.playlistsongs"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'p', 'r', 's', 'v' }), "list", "daap.resolve"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'r', 'i', 'f' }), "list", "daap.resolveinfo"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'e', 'N', 'V' }), "int", "com.apple.itunes.norm-volume"
            ),
            new NameMapEntry(
                IntFromChars ( new char[] { 'a', 'e', 'S', 'P' }), "byte", "com.apple.itunes.smart-playlist"
            ),
        };

        /// <summary>
        /// One row of the table: the packed code, the type label and the dotted name, each stored
        /// exactly as passed to the constructor.
        /// </summary>
        private class NameMapEntry
        {
            public UInt32 ID;
            public string Type;
            public string Name;

            public NameMapEntry (UInt32 id, string type, string name)
            {
                ID = id;
                Type = type;
                Name = name;
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison over the whole table, in table order. Null when
        /// nothing matches, which includes a null name, since every entry has a non-null name.
        /// </summary>
        private static NameMapEntry EntryForName (string name)
        {
            foreach (var nameMapEntry in gNameMap) {
                if (nameMapEntry.Name == name) {
                    return nameMapEntry;
                }
            }

            return null;
        }

        /// <summary>
        /// Same scan as EntryForName but keyed on the packed code, so IntFromChars output can be
        /// passed straight in.
        /// </summary>
        private static NameMapEntry EntryForID (UInt32 id)
        {
            foreach (var nameMapEntry in gNameMap) {
                if (nameMapEntry.ID == id) {
                    return nameMapEntry;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns "" for an unknown name. MetadataSerializer treats that the same as any type
        /// other than "string" and skips the key.
        /// </summary>
        public static string DataTypeForName (string name)
        {
            NameMapEntry entry = EntryForName (name);

            if (entry == null) {
                return "";
            }

            return entry.Type;
        }

        /// <summary>
        /// Returns 0 for an unknown name; no table entry is built from an all-zero code.
        /// </summary>
        public static UInt32 IDForName (string name)
        {
            NameMapEntry entry = EntryForName (name);

            if (entry == null) {
                return 0;
            }

            return entry.ID;
        }

        /// <summary>
        /// Reverse lookup, returning "" when the code is not in the table.
        /// </summary>
        public static string NameForID (UInt32 id)
        {
            NameMapEntry entry = EntryForID (id);

            if (entry == null) {
                return "";
            }

            return entry.Name;
        }
    }
}
