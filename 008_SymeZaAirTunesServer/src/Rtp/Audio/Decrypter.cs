/*
 * Decrypts a buffer with AES in CBC mode and no padding, working only on whole 16-byte blocks and
 * passing any trailing bytes through unchanged.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	/*
	 * Implements AES decryption
	 */	
	
	class Decrypter
	{
		private Decrypter ()
		{}
	
		public static byte[] Decrypt (byte[] data, byte[] Key, byte[] IV)
		{
			using (RijndaelManaged rm = new RijndaelManaged ())
			{
				rm.Key = Key;
				rm.IV = IV;
				rm.Mode = CipherMode.CBC;
				rm.Padding = PaddingMode.None;

				using (ICryptoTransform decryptor = rm.CreateDecryptor ())
				{
					MemoryStream msDecrypt = null;
					CryptoStream csDecrypt = null;
					BinaryReader brDecrypt = null;
					
					byte[] fromEncrypt = null;
					
					try
					{
						// Rounds the length down to whole 16-byte blocks, because PaddingMode.None
						// cannot take a partial block; for 1000 bytes, size is 992.
						int size = (data.Length / 16) * 16;
						msDecrypt = new MemoryStream (data, 0, size);
						csDecrypt = new CryptoStream (msDecrypt, decryptor, CryptoStreamMode.Read);
						brDecrypt = new BinaryReader (csDecrypt);
						fromEncrypt = brDecrypt.ReadBytes (size);
					}
					finally
					{
						if (msDecrypt != null) msDecrypt.Close ();
						if (csDecrypt != null) csDecrypt.Close ();
						if (brDecrypt != null) brDecrypt.Close ();
					}
					
					if (fromEncrypt.Length == data.Length)
						return fromEncrypt;
					
					// The clone keeps the trailing bytes that were never decrypted, such as the
					// last 8 of 1000, and the decrypted prefix is then copied over its front.
					byte[] output = (byte[]) data.Clone ();
					fromEncrypt.CopyTo (output, 0);
					return output;
				}
			}
		}
	}
}
