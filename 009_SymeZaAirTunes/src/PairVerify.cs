using System;
using System.Text;
using System.Collections.Generic;

using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Utilities.Encoders;

using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;

namespace SymeZa.AirTunes
{
    partial class PairVerify
    {

        private unsafe void c25519_shared(byte[] shared_key, byte[] secret_key, byte[] public_key)
        {
            // Pins all three arrays so the native routine writes the 32-byte result into
            // shared_key; each must be at least 32 bytes.
            fixed (byte* pShared = shared_key, pSecret = secret_key, pPublic = public_key)
            {
                Merkator.Crypto.Curve25519Donna.curve25519_donna(pShared, pSecret, pPublic);
            }
        }

        private byte[] c25519_secret()
        {
            byte[] secret_key = new byte[CURVE25519_KEY_LENGTH];
            _rnd.NextBytes(secret_key);
            // Clamps the scalar: clears the low three bits and the top bit and sets bit 254, as
            // X25519 requires.
            secret_key[0] &= 248;
            secret_key[31] &= 127;
            secret_key[31] |= 64;
            return secret_key;
        }

        private SecureRandom _rnd;
        private byte[] _ltpk;
        private byte[] _ltsk;
        private byte[] _serverLTPK;
        private byte[] _stpk;
        private byte[] _stsk;
        private const int CURVE25519_KEY_LENGTH = 32;
        private const string kVerify_Salt_Key = "Pair-Verify-AES-Key";
        private const string kVerify_Salt_IV = "Pair-Verify-AES-IV";

        /// <summary>
        /// Stored tokens may be base64 strings or raw byte arrays; any other type throws an invalid
        /// cast.
        /// </summary>
        private byte[] getSerializedData(object data)
        {
            if (data.GetType() == typeof(string))
            {
                return Convert.FromBase64String((string)data);
            }

            return (byte[])data;
        }

        public PairVerify(Dictionary<string, object> tokens)
        {
            if (!tokens.ContainsKey("server-ltpk") || !tokens.ContainsKey("client-ltpk") || !tokens.ContainsKey("client-ltsk"))
            {
                throw new Net.RtspException("Missing keys for pair verify");
            }

            //Loading keys into byte arrays
            _serverLTPK = getSerializedData(tokens["server-ltpk"]);
            _ltpk = getSerializedData(tokens["client-ltpk"]);
            _ltsk = getSerializedData(tokens["client-ltsk"]);

            _stpk = new byte[CURVE25519_KEY_LENGTH];
            _stsk = new byte[CURVE25519_KEY_LENGTH];

            _rnd = new SecureRandom();
            _rnd.NextBytes(_stsk);

            //Generating our keypair
            _stsk = c25519_secret();
            c25519_public(_stpk, _stsk);
        }

        /// <summary>
        /// Creates stage one data
        /// </summary>
        /// <returns>the stage one data</returns>
        public byte[] stageOneData()
        {
            // 4-byte header, the first byte 1 and the rest zero, then the 32-byte session public
            // key and the long-term public key; the size counts _stsk, so it fits only when _ltpk
            // is 32 bytes.
            var stageOne = new byte[_stpk.Length + _stsk.Length + 4];
            stageOne[0] = 0x1;
            Buffer.BlockCopy(_stpk, 0, stageOne, 4, _stpk.Length);
            Buffer.BlockCopy(_ltpk, 0, stageOne, 4 + _stpk.Length, _ltpk.Length);
            return stageOne;
        }

        /// <summary>
        /// Creates stage two data
        /// </summary>
        /// <param name="serverReply">The reply from the server for stage one data</param>
        /// <returns>THe stage two data</returns>
        public byte[] stageTwoData(byte[] serverReply)
        {


            // The server reply is its 32-byte curve public key followed by its 64-byte encrypted
            // signature.
            var curvedata = new byte[CURVE25519_KEY_LENGTH];
            var sig_data = new byte[CURVE25519_KEY_LENGTH + CURVE25519_KEY_LENGTH];
            var server_pubkey = new byte[CURVE25519_KEY_LENGTH];

            //Copying the pubkey into the expected array
            Buffer.BlockCopy(serverReply, 0, server_pubkey, 0, server_pubkey.Length);

            
            c25519_shared(curvedata, _stsk, server_pubkey);

            //Getting the key and initial value for encrypting  & decrypting our data
            var aesKey = AESHash(kVerify_Salt_Key, curvedata);
            var aesIv = AESHash(kVerify_Salt_IV, curvedata);

            //Creating our ciphere
            var ctr = CipherUtilities.GetCipher("AES/CTR/NoPadding");
            var param = ParameterUtilities.CreateKeyParameter("AES", aesKey); ;
            // One CTR stream serves both directions: the server's signature is decrypted first,
            // and our signature goes on from the counter where that stopped; the order must not
            // change.
            ctr.Init(true, new ParametersWithIV(param, aesIv));

            //Determining the the signature
            var signature = new byte[Ed25519.SignatureSize];
            var decryptedSig = new byte[Ed25519.SignatureSize];

            //Copying the signature into our byte array
            Buffer.BlockCopy(serverReply, CURVE25519_KEY_LENGTH, signature, 0, signature.Length);

            //Decrypting the signature
            ctr.ProcessBytes(signature, decryptedSig, 0);

            //Creating a new signature data array
            Buffer.BlockCopy(server_pubkey, 0, sig_data, 0, CURVE25519_KEY_LENGTH);
            Buffer.BlockCopy(_stpk, 0, sig_data, CURVE25519_KEY_LENGTH, CURVE25519_KEY_LENGTH);

            //Checking if we are able to validate the signature
            if (!Ed25519.Verify(decryptedSig, 0, _serverLTPK, 0, sig_data, 0, sig_data.Length))
            {
                throw new Net.RtspException("Unable to verify signature with server LTPK");
            }

            //Adjusting our signature data array
            Buffer.BlockCopy(_stpk, 0, sig_data, 0, CURVE25519_KEY_LENGTH);
            Buffer.BlockCopy(server_pubkey, 0, sig_data, CURVE25519_KEY_LENGTH, CURVE25519_KEY_LENGTH);

            //Signing our signature
            Ed25519.Sign(_ltsk, 0, _ltpk, 0, sig_data, 0, sig_data.Length, decryptedSig, 0);

            //Encrypting our signature
            var encryptedSignature = new byte[Ed25519.SignatureSize];
            ctr.ProcessBytes(decryptedSig, encryptedSignature, 0);

            //Creating our outgoing buffer
            var outGoing = new byte[Ed25519.SignatureSize + 4];
            Buffer.BlockCopy(encryptedSignature, 0, outGoing, 4, Ed25519.SignatureSize);

            return outGoing;
        }

        /// <summary>
        /// A simple method that hashes a string and a stk.
        /// </summary>
        /// <param name="salt">The string to hash</param>
        /// <param name="stk">The stk</param>
        private byte[] AESHash(string salt, byte[] stk)
        {
            var saltBytes = Encoding.UTF8.GetBytes(salt);
            var aesHash = new Sha512Digest();

            //an array for the data
            var data = new byte[aesHash.GetDigestSize()];

            //Hashing our values together
            aesHash.BlockUpdate(saltBytes, 0, saltBytes.Length);
            aesHash.BlockUpdate(stk, 0, stk.Length);
            aesHash.DoFinal(data, 0);

            //Taking the first 16 bytes as the key/iv
            var key = new byte[16];
            Buffer.BlockCopy(data, 0, key, 0, 16);

            return key;
        }

    }


}
