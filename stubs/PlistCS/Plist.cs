// Stand-in for the PlistCS library's Plist class: the two calls that pair-setup makes, writing and
// reading binary property lists, handed on to the plist-cil package.
using Claunia.PropertyList;

namespace PlistCS
{
	public static class Plist
	{
		/// <summary>
		/// A dictionary, string, byte array, number or list, as a binary property list.
		/// </summary>
		public static byte[] writeBinary(object value)
		{
			return BinaryPropertyListWriter.WriteToArray(NSObject.Wrap(value));
		}

		/// <summary>
		/// Dictionaries come back as Dictionary&lt;string, object&gt;, data as byte[], strings as string.
		/// </summary>
		public static object readPlist(byte[] data)
		{
			return PropertyListParser.Parse(data).ToObject();
		}
	}
}
