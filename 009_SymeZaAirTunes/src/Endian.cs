using System;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// Swaps between network (big-endian) and host order, on little-endian hosts only.
    /// </summary>
    internal static class Endian
    {
        public static void LEArray(byte[] array)
        {
            LEArray(array, 0, array.Length);
        }

        /// <summary>
        /// Reverses in place, only within index to index + length; big-endian hosts see no change.
        /// </summary>
        public static void LEArray(byte[] array, int index, int length)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(array, index, length);
            }
        }

        public static void Swap(ref ushort value)
        {
            if (BitConverter.IsLittleEndian)
            {
                // For example, 0x1234 becomes 0x3412; the cast drops the bits shifted above 16.
                value = (ushort)((value >> 8) | (value << 8));
            }
        }
    }
}
