/*
 * Reverses byte arrays in place, but only on little-endian hosts.
 */
using System;

namespace SymeZa.AirTunes.Server {
    internal class Endian {
        private Endian () {
        }
        /// <summary>
        /// Example: on a little-endian host, bytes 01 02 03 at index 0, length 3, become 03 02 01.
        /// </summary>
        public static void LEArray (byte[] array, int index, int length) {
            if (BitConverter.IsLittleEndian)
                Array.Reverse (array, index, length);
        }
        public static void LEArray (byte[] array) {
            if (BitConverter.IsLittleEndian)
                Array.Reverse (array);
        }
    }
}
