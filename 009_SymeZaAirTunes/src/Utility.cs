using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Security;
using System.Collections.Generic;

namespace SymeZa.AirTunes
{
	internal class BufferConversion
	{
		public static byte[] Int16ArrayToBigEndianByteArray(Int16[] input)
		{
			byte[] buffer = new byte[input.Length*2];

			for (int i=0; i<input.Length; i++)
            {
                // GetBytes uses host byte order, so on little-endian machines each pair is
                // reversed to give network (big-endian) order.
                byte[] tmp = BitConverter.GetBytes(input[i]);

                if (BitConverter.IsLittleEndian)
                    Array.Reverse(tmp);

                Array.Copy(tmp, 0, buffer, i * 2, 2);
			}

			return buffer;
		}
		
		public static byte[] Int16ArrayToByteArray(Int16[] input)
		{
			// Output is two bytes per sample in host byte order, with no swapping.
			byte[] buffer = new byte[input.Length*2];

            for (int i = 0; i < input.Length; i++ )
                Array.Copy(BitConverter.GetBytes(input[i]), 0, buffer, i * 2, 2);

            return buffer;
		}
	}

	internal class Crypt
	{
		private Crypt() {}

		public static byte[] Encrypt(byte[] data, byte[] Key, byte[] IV)
		{
			// There are intricasies to this function that may not be immediately evident.
			//
			// 1) The buffer may not be a multiple of the block size, so only the whole
			// 16-byte blocks are encrypted and the remaining tail bytes are left in the clear.

			// 2) We have to create a new RijndaelManaged object for every encryption because
			// for initialization vector (IV) we need to use the last block of cipher text of
			// the previous packet.
			byte[] Result;

			try
			{
				using (RijndaelManaged rijAlg = new RijndaelManaged())
				{
					rijAlg.Key = Key;
					rijAlg.IV = IV;
					rijAlg.Mode = System.Security.Cryptography.CipherMode.CBC;
					rijAlg.Padding = PaddingMode.None;
				
					// Create an encryption object
					using (ICryptoTransform Encryptor = rijAlg.CreateEncryptor())
					{
						// Begin encryption
						MemoryStream msEncrypt = null;
						CryptoStream csEncrypt = null;
						BinaryReader encryptReader = null;
						byte[] encryptedPartialBytes = null;
						
						try
						{
							// Only whole 16-byte AES blocks are processed, e.g. 1000 bytes -> 992
							// encrypted, 8 left as they are. With PaddingMode.None, a partial
							// block would fail.
							int len = (data.Length / 16) * 16;

							msEncrypt = new MemoryStream(data, 0, len);
							csEncrypt = new CryptoStream(msEncrypt, Encryptor, CryptoStreamMode.Read);
							encryptReader = new BinaryReader(csEncrypt);

							// Encrypt the first x bytes using last block of previous packet encryption as IV
							encryptedPartialBytes = encryptReader.ReadBytes(len);
						}
						finally
						{
							// Close connections
							if (msEncrypt != null) msEncrypt.Close();
							if (csEncrypt != null) csEncrypt.Close();
							if (encryptReader != null) encryptReader.Close();
						}
						
						// Check if it the whole packet was encrypted properly
						if (encryptedPartialBytes.Length == data.Length) 
						{
							// If the whole packet was encrypted we can just return
							Result = encryptedPartialBytes;
						} 
						else 
						{
							// If the whole packet wasn't encrypted, glom together the encrypted results
							// with the plaintext tail.
							byte[] unencryptedTailBytes = (byte[])data.Clone();
							// The encrypted blocks overwrite the start of a copy of the input, so
							// the tail stays plaintext and the length is unchanged.
							encryptedPartialBytes.CopyTo(unencryptedTailBytes, 0);

							Result = unencryptedTailBytes;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Write the details to the log
				Logger.Write("Exception while encrypting audio: {0}", ex);
				// On any crypto failure, the plaintext is returned in place of the packet rather
				// than throwing.
				Result = (byte[])data.Clone();
			}

			return Result;
		}

		public static byte[] Decrypt(byte[] data, byte[] Key, byte[] IV)
		{
			// There are intricasies to this function that may not be immediately evident.
			//
			// 1) The buffer may not be a multiple of the block size, so only the whole
			// 16-byte blocks are decrypted and the remaining tail bytes are left as they are.
			
			// 2) We have to create a new RijndaelManaged object for every decryption because
			// for initialization vector (IV) we need to use the last block of cipher text of
			// the previous packet.
			using (RijndaelManaged rijAlg = new RijndaelManaged())
			{
				rijAlg.Key = Key;
				rijAlg.IV = IV;
				rijAlg.Mode = System.Security.Cryptography.CipherMode.CBC;
				rijAlg.Padding = PaddingMode.None;

				// Create a decryption object
				using (ICryptoTransform Decryptor = rijAlg.CreateDecryptor())
				{
					// Begin decryption
					MemoryStream msDecrypt = null;
					CryptoStream csDecrypt = null;
					BinaryReader decryptReader = null;
					byte[] decryptedPartialBytes = null;
					
					try
					{
						// Mirrors Encrypt: only whole blocks are decrypted, and the tail is copied
						// through as it was. There is no catch, so failures here throw.
						int len = (data.Length / 16) * 16;

						msDecrypt = new MemoryStream(data, 0, len);
						csDecrypt = new CryptoStream(msDecrypt, Decryptor, CryptoStreamMode.Read);
						decryptReader = new BinaryReader(csDecrypt);

						// Decrypt the first x bytes using last block of previous packet encryption as IV
						decryptedPartialBytes = decryptReader.ReadBytes(len);
					}
					finally
					{
						// Close connections
						if (msDecrypt != null) msDecrypt.Close();
						if (csDecrypt != null) csDecrypt.Close();
						if (decryptReader != null) decryptReader.Close();
					}

					// Check if it the whole packet was decrypted properly
					if (decryptedPartialBytes.Length == data.Length) 
					{
						// If the whole packet was decrypted we can just return
						return decryptedPartialBytes;
					} 
					else 
					{
						// If the whole packet wasn't decrypted, glom together the decrypted results
						// with the untouched tail.
						byte[] unencryptedTailBytes = (byte[])data.Clone();
						decryptedPartialBytes.CopyTo(unencryptedTailBytes, 0);

						return unencryptedTailBytes;
					}
				}
			}
		}
	}
}
