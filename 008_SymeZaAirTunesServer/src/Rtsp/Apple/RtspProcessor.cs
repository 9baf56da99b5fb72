using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using SymeZa.Neurotransmitter;

namespace SymeZa.AirTunes.Server.Rtsp.Apple {
    /// <summary>
    /// The Apple-specific parts of an RTSP session: the answer to an Apple-Challenge and the AES key
    /// of ANNOUNCE, both with the RSA key the application sets ("d", "e", "n": base-64, big-endian),
    /// and the DAAP track metadata of SET_PARAMETER.
    /// </summary>
    internal static class RtspProcessor {
        /// <summary>
        /// Signs the challenge, this end's address and its MAC address (zero-padded to 32 bytes)
        /// with the private key, PKCS#1 type 1; the answer is base-64 without padding.
        /// </summary>
        public static string ChallengeResponse (string challenge, IPAddress localAddress, Dictionary<string, string> rsaKey) {
            if (localAddress.IsIPv4MappedToIPv6)
                localAddress = localAddress.MapToIPv4 ();
            List<byte> data = new List<byte> (FromBase64 (challenge));
            data.AddRange (localAddress.GetAddressBytes ());
            data.AddRange (MacAddressBytes ());
            while (data.Count < 32)
                data.Add (0);
            IAsymmetricBlockCipher cipher = new Pkcs1Encoding (new RsaEngine ());
            cipher.Init (true, PrivateKey (rsaKey));
            byte[] signed = cipher.ProcessBlock (data.ToArray (), 0, data.Count);
            return Convert.ToBase64String (signed).TrimEnd ('=');
        }

        /// <summary>
        /// Decrypts ANNOUNCE's rsaaeskey (RSA-OAEP) into the AES key of the audio.
        /// </summary>
        public static byte[] DecryptAESKey (string rsaAESKey, Dictionary<string, string> rsaKey) {
            IAsymmetricBlockCipher cipher = new OaepEncoding (new RsaEngine ());
            cipher.Init (false, PrivateKey (rsaKey));
            byte[] encrypted = FromBase64 (rsaAESKey);
            return cipher.ProcessBlock (encrypted, 0, encrypted.Length);
        }

        /// <summary>
        /// Reads a DAAP listing item (tag, 4-byte big-endian length, value) into the keys the
        /// application reads: Title, Artist, Album.
        /// </summary>
        public static Dictionary<string, string> MetadataFromDaap (byte[] data) {
            Dictionary<string, string> metadata = new Dictionary<string, string> ();
            int index = 0;
            while (index + 8 <= data.Length) {
                string tag = Encoding.ASCII.GetString (data, index, 4);
                int length = (data[index + 4] << 24) | (data[index + 5] << 16) | (data[index + 6] << 8) | data[index + 7];
                index += 8;
                if (tag == "mlit")
                    continue;
                if (length < 0 || index + length > data.Length)
                    break;
                string value = Encoding.UTF8.GetString (data, index, length);
                if (tag == "minm")
                    metadata["Title"] = value;
                else if (tag == "asar")
                    metadata["Artist"] = value;
                else if (tag == "asal")
                    metadata["Album"] = value;
                index += length;
            }
            return metadata;
        }

        /// <summary>
        /// Senders leave off the base-64 padding.
        /// </summary>
        public static byte[] FromBase64 (string text) {
            text = text.Trim ();
            return Convert.FromBase64String (text.PadRight (text.Length + (4 - text.Length % 4) % 4, '='));
        }

        static RsaKeyParameters PrivateKey (Dictionary<string, string> rsaKey) {
            return new RsaKeyParameters (true, new BigInteger (1, FromBase64 (rsaKey["n"])), new BigInteger (1, FromBase64 (rsaKey["d"])));
        }

        static byte[] MacAddressBytes () {
            byte[] mac = new byte[6];
            string hex = NetworkSettings.PrimaryMacAddress ();
            for (int i = 0; hex != null && i < mac.Length && 2 * i + 2 <= hex.Length; i++)
                mac[i] = Convert.ToByte (hex.Substring (2 * i, 2), 16);
            return mac;
        }
    }
}
