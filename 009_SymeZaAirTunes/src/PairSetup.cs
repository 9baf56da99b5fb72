/*
 * Runs the client side of a PIN-based pairing exchange: SRP over the RFC 5054 2048-bit group with
 * SHA-1, then an AES-GCM exchange of Ed25519 public keys. Each stage method returns a binary plist
 * to send, and stages two to four parse the server's plist reply to the previous stage. The calls
 * must go stageOneData, stageTwoData, stageThreeData, stageFourData, because the SRP state set in
 * stage two feeds the proof check and key derivation in later stages. The long-term Ed25519 key
 * pair is made once in the constructor and exposed through ltpk and ltsk.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math.EC.Rfc8032;
using PlistCS;
using Org.BouncyCastle.Crypto.Modes;

using SymeZa.AirTunes;
using SymeZa.AirTunes.Net;
using System.Security.Cryptography;

namespace SymeZa.AirTunes
{
    class PairSetup  
    {
        private ATVSRPClient                  _srpClient;
        private BigInteger                    _N = Org.BouncyCastle.Crypto.Agreement.Srp.Srp6StandardGroups.rfc5054_2048.N;
        private BigInteger                    _G = Org.BouncyCastle.Crypto.Agreement.Srp.Srp6StandardGroups.rfc5054_2048.G;
        private SecureRandom                  _rnd;
        /// <summary>
        /// Filled in by stageTwoData; before that call they are unset.
        /// </summary>
        private BigInteger                    _A, _B, _S, _M1;
        private string                        _userName, _pin;
        private byte[]                        _ltpk, _ltsk;
        private BigInteger                    _salt;

        public byte[] ltpk { get { return _ltpk; } }
        public byte[] ltsk { get { return _ltsk; } }

        private const string                  kSetup_Salt_Key = "Pair-Setup-AES-Key";
        private const string                  kSetup_Salt_IV  = "Pair-Setup-AES-IV";
        private const string                  kVerify_Salt_Key = "Pair-Verify-AES-Key";
        private const string                  kVerify_Salt_IV  = "Pair-Verify-AES-IV";

        /// <summary>
        /// The same seeded random source produces the Ed25519 secret key and is handed to the SRP
        /// client for its own ephemeral values.
        /// </summary>
        internal PairSetup(string username, string passcode, byte[] seed) { 
            _userName = username;
            _pin = passcode;
            _rnd = new SecureRandom();
            _rnd.SetSeed(seed);
            _ltpk = new byte[Ed25519.PublicKeySize];
            _ltsk = new byte[Ed25519.SecretKeySize];
            _rnd.NextBytes(_ltsk);
            // The public key is derived from the secret key here, so ltpk and ltsk always match
            // from construction on.
            Ed25519.GeneratePublicKey(_ltsk, 0, _ltpk, 0);
            _salt = null;
            _srpClient = new ATVSRPClient();
            _srpClient.Init(_N, _G, new Sha1Digest(), _rnd);
        }
        /// <summary>
        /// The opening request names the PIN method and the user; it needs no server data.
        /// </summary>
        internal byte [] stageOneData() {
           return Plist.writeBinary (new Dictionary<string, object>() {
                { "method", "pin" },
                { "user", _userName }
            });
        }

        /// <summary>
        /// Reads two hex characters per byte, so "0aFF" gives {0x0A, 0xFF}; an odd-length string
        /// throws when the last Substring runs past the end.
        /// </summary>
        public static byte[]                StringToByteArray(string hex) {
                int NumberChars = hex.Length;
                byte[] bytes = new byte[NumberChars / 2];
                for (int i = 0; i < NumberChars; i += 2) {
                    bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
                }
                return bytes;
        }


        internal byte [] stageTwoData(byte[] serverData) {

            // The server's reply must hold "pk" (its public value B) and "salt" as byte arrays, or
            // the casts and lookups throw.
            var resp = (Dictionary<string, object>) Plist.readPlist(serverData);

            byte[] B = (byte[])resp["pk"];
            _B = new BigInteger(1, B);

            byte[] servSalt = (byte[])resp["salt"];
            _salt = new BigInteger(1, servSalt);

            // Credentials come first, then the shared secret from B, then the evidence M1, because
            // each SRP step uses the result of the one before it.
            _A = _srpClient.GenerateClientCredentials(servSalt, Encoding.UTF8.GetBytes(_userName), Encoding.UTF8.GetBytes(_pin));

            _S = _srpClient.CalculateSecret(_B);

            _M1 = _srpClient.CalculateClientEvidenceMessage();

            var stageDict = new Dictionary<string, object>() {
                    { "pk", _A.ToByteArrayUnsigned() },
                    { "proof", _M1.ToByteArrayUnsigned() }
            };


            return Plist.writeBinary(stageDict);
        }

        internal byte [] stageThreeData(byte[] serverData) {

            var svrDict = (Dictionary<string, object>) Plist.readPlist(serverData);

            byte[] proof = (byte[])svrDict["proof"];
            // A wrong PIN shows up here as a proof mismatch, which aborts pairing before any key
            // material is encrypted.
            if(!_srpClient.VerifyServerEvidenceMessage(new BigInteger(1, proof))) { 
                throw new RtspException("Server proof doesn't match in pair setup.");
            }

            byte[] cipherKey = _srpClient.MakeAESKey (kSetup_Salt_Key);
            byte[] cipherIV  = _srpClient.MakeAESIV  (kSetup_Salt_IV);

            // Treats the IV as one big-endian number and adds one, carrying leftward: a last byte
            // of 0xFF becomes 0x00 and the byte before it goes up by one.
            unchecked {
                for ( int i = cipherIV.Length; --i >= 0; )
                    if (++cipherIV[i]!=0) break;
            }


            var cipher = CipherUtilities.GetCipher("AES/GCM/NoPadding");
            var param = ParameterUtilities.CreateKeyParameter("AES", cipherKey);

            cipher.Init(true, new AeadParameters(param, 128, cipherIV));
            // BouncyCastle's GCM output is ciphertext followed by the 128-bit tag, so the last 16
            // bytes are split off as authTag; for the 32-byte public key, epk is 32 bytes.
            var encData = cipher.DoFinal(_ltpk);
            var encKey =  new byte[encData.Length - 16]; 
            var tagVal =  new byte[ 16 ];
            Buffer.BlockCopy(encData, 0, encKey, 0, encData.Length-16);
            Buffer.BlockCopy(encData, encData.Length - 16, tagVal, 0, 16);
            var stageDict = new Dictionary<string, object>() {
                    { "epk", encKey },
                    { "authTag", tagVal }
                };

            return Plist.writeBinary (stageDict);

        }

        internal byte[] stageFourData(byte[] serverData) { 
            var resp = (Dictionary<string, object>) Plist.readPlist(serverData);

            byte[] encKey = (byte[])resp["epk"];
            byte[] tag    = (byte[])resp["authTag"];

            byte[] cipherKey = _srpClient.MakeAESKey (kSetup_Salt_Key);
            byte[] cipherIV  = _srpClient.MakeAESIV  (kSetup_Salt_IV);

            // The IV is stepped twice here, so this decryption uses the base IV plus two, while
            // stageThreeData used the base IV plus one.
            unchecked {
                for ( int i = cipherIV.Length; --i >= 0; )
                    if (++cipherIV[i]!=0) break;
            }
            unchecked {
                for ( int i = cipherIV.Length; --i >= 0; )
                    if (++cipherIV[i]!=0) break;
            }

            var cipher = CipherUtilities.GetCipher("AES/GCM/NoPadding");
            var param = ParameterUtilities.CreateKeyParameter("AES", cipherKey);

            cipher.Init(false, new AeadParameters(param, tag.Length*8, cipherIV));

            // Ciphertext and tag are fed in one after the other, which is the layout GCM
            // decryption expects; DoFinal checks the tag and throws if it does not match.
            var encData = new byte[cipher.GetOutputSize(encKey.Length + tag.Length)];
            var len = cipher.ProcessBytes(encKey, encData, 0);
            len += cipher.ProcessBytes(tag, encData, len);
            len += cipher.DoFinal(encData, len);

            // Only the bytes actually written are copied out, which trims any spare room in the
            // buffer sized by GetOutputSize.
            var decData = new byte[len];
            Buffer.BlockCopy(encData, 0, decData, 0, len);

            return decData;
       

        }
    }

}
