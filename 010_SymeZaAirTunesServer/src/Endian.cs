/*
 * Reverses byte ranges only on little-endian hosts, converting big-endian data to host order and
 * back.
 */
using System;

namespace SymeZa.AirTunes.Server
{
	internal class Endian
	{
		private Endian()
		{

		}

		public static void LEArray(byte[] array, int index, int length)
		{
			if (BitConverter.IsLittleEndian)
			{
				Array.Reverse(array, index, length);
			}
		}

		public static void LEArray(byte[] array)
		{
			if (BitConverter.IsLittleEndian)
			{
				Array.Reverse(array);
			}
		}
	}
}
