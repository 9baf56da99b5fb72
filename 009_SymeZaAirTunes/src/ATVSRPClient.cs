/*
 * Runs the client side of an SRP-6 exchange on BouncyCastle's Srp6Client, replacing how x, S, the
 * session key and both evidence messages are hashed, then derives 16-byte AES material from the
 * session key. Calls must come in order: GenerateClientCredentials stores identity and salt and
 * sets A, CalculateSecret takes the server's B and sets u and S, CalculateClientEvidenceMessage
 * derives K and M1, and VerifyServerEvidenceMessage checks M2. Every hash except the SHA-512 ones
 * runs through the single digest inherited from the base class, relying on DoFinal resetting it
 * between uses. N, g and digest come from the base Init call, which must run first.
 */
using System;
using System.Text;
using System.Security.Cryptography;

using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;


namespace SymeZa.AirTunes
{
    class ATVSRPClient : Srp6Client
    {
        /// <summary>
        /// Both fields are kept from GenerateClientCredentials because M1 hashes the identity and
        /// salt again.
        /// </summary>
        private byte[] utf8User;
        private byte[] salt;

        public override Org.BouncyCastle.Math.BigInteger GenerateClientCredentials(byte[] salt, byte[] identity, byte[] password)
        {
            this.utf8User = identity;
            this.salt = salt;

            // x = H(salt | H(identity ':' password)). The private value a comes from
            // SelectPrivateValue, and A = g^a mod N is the value sent to the server.
            this.x = CalculateX(this.digest, this.N, salt, identity, password);
            this.privA = SelectPrivateValue();
            this.pubA = g.ModPow(privA, N);

            return this.pubA;
        }

        public override bool VerifyServerEvidenceMessage(BigInteger serverM2)
        {

            if (pubA == null || M1 == null || Key == null)
                throw new Org.BouncyCastle.Crypto.CryptoException("Impossible to compute and verify M2: some data are missing from the previous operations (A,M1,K)");

            // M2 is recomputed as H(A | M1 | K) over unsigned big-endian bytes and compared
            // numerically, so leading zero bytes on either side do not affect the match.
            byte[] tmp = new byte[digest.GetDigestSize()];

            byte[] A = pubA.ToByteArrayUnsigned();
            byte[] M = M1.ToByteArrayUnsigned();
            byte[] K = Key.ToByteArrayUnsigned();

            digest.BlockUpdate(A, 0, A.Length);
            digest.BlockUpdate(M, 0, M.Length);
            digest.BlockUpdate(K, 0, K.Length);

            digest.DoFinal(tmp, 0);

            if (new Org.BouncyCastle.Math.BigInteger(1, tmp).Equals(serverM2))
            {
                // M2 is stored only on a match; a mismatch returns false without throwing.
                M2 = serverM2;
                return true;
            }
            return false;
        }

        public Org.BouncyCastle.Math.BigInteger CalculateX(IDigest digest, Org.BouncyCastle.Math.BigInteger N, byte[] salt, byte[] identity, byte[] password)
        {



            byte[] output = new byte[digest.GetDigestSize()];
            byte[] output2 = new byte[digest.GetDigestSize()];

            digest.BlockUpdate(identity, 0, identity.Length);
            // 58 is the ASCII code of ':', which separates the identity from the password in the
            // inner hash.
            digest.Update(58);
            digest.BlockUpdate(password, 0, password.Length);

            digest.DoFinal(output, 0);


            digest.BlockUpdate(salt, 0, salt.Length);
            digest.BlockUpdate(output, 0, output.Length);

            digest.DoFinal(output2, 0);


            // The sign argument 1 makes the hash a positive integer even when its top bit is set.
            return new Org.BouncyCastle.Math.BigInteger(1, output2);
        }

        public byte[] MakeAESKey(string salt)
        {
            byte[] salt_bytes = Encoding.UTF8.GetBytes(salt);
            // Key must already be set by CalculateSessionKey, which CalculateClientEvidenceMessage
            // calls; otherwise this dereferences null. The result is the first 16 bytes of
            // SHA-512(salt | K).
            byte[] K = this.Key.ToByteArrayUnsigned();

            Sha512Digest aes_hash = new Sha512Digest();
            byte[] data = new byte[aes_hash.GetDigestSize()];

            aes_hash.BlockUpdate(salt_bytes, 0, salt_bytes.Length);
            aes_hash.BlockUpdate(K, 0, K.Length);
            aes_hash.DoFinal(data, 0);

            byte[] aes_key = new byte[16];
            Buffer.BlockCopy(data, 0, aes_key, 0, 16);

            return aes_key;
        }

        public byte[] MakeAESIV(string salt)
        {
            byte[] salt_bytes = Encoding.UTF8.GetBytes(salt);
            // Uses the same derivation as MakeAESKey, the first 16 bytes of SHA-512(salt | K), so
            // only the salt string passed in makes the two results differ.
            byte[] K = this.Key.ToByteArrayUnsigned();

            Sha512Digest aes_hash = new Sha512Digest();
            byte[] data = new byte[aes_hash.GetDigestSize()];

            aes_hash.BlockUpdate(salt_bytes, 0, salt_bytes.Length);
            aes_hash.BlockUpdate(K, 0, K.Length);
            aes_hash.DoFinal(data, 0);

            byte[] aes_iv = new byte[16];
            Buffer.BlockCopy(data, 0, aes_iv, 0, 16);

            return aes_iv;
        }

        private BigInteger CalculateU()
        {
            byte[] pubABytes = pubA.ToByteArrayUnsigned();
            byte[] bBytes = B.ToByteArrayUnsigned();
            byte[] output = new byte[digest.GetDigestSize()];

            digest.BlockUpdate(pubABytes, 0, pubABytes.Length);
            digest.BlockUpdate(bBytes, 0, bBytes.Length);
            digest.DoFinal(output, 0);

            return new BigInteger(output);
        }

        public override Org.BouncyCastle.Math.BigInteger CalculateSecret(BigInteger serverB)
        {
            B = serverB;
            // u is computed by the library's Srp6Utilities helper from N, A and B.
            u = Srp6Utilities.CalculateU(digest, N, pubA, B);
            S = CalculateS();
            return S;
        }

        private Org.BouncyCastle.Math.BigInteger CalculateS()
        {
            BigInteger k = Srp6Utilities.CalculateK(digest, N, g);
            BigInteger temp;
            // S = (B - k·g^x)^(a + u·x) mod N, where k comes from the library's CalculateK over N
            // and g.
            BigInteger gx = g.ModPow(x, N);
            temp = k.Multiply(gx);
            BigInteger diff = B.Subtract(temp);
            temp = u.Multiply(this.x);
            BigInteger a = this.privA.Add(temp);
            return diff.ModPow(a, this.N);
        }

        public override Org.BouncyCastle.Math.BigInteger CalculateSessionKey()
        {
            if (S == null)
                throw new Org.BouncyCastle.Crypto.CryptoException("Impossible to compute S: some data are missing from the previous operations");

            byte[] s_Bytes = S.ToByteArrayUnsigned();
            byte[] t1 = new byte[digest.GetDigestSize()];
            byte[] t2 = new byte[digest.GetDigestSize()];
            // K is twice the digest size: H(S | 00 00 00 00) followed by H(S | 00 00 00 01). With
            // a 20-byte digest, that gives a 40-byte key.
            byte[] digested = new byte[digest.GetDigestSize() * 2];

            digest.BlockUpdate(s_Bytes, 0, s_Bytes.Length);
            digest.BlockUpdate(new byte[4], 0, 4);
            digest.DoFinal(t1, 0);

            digest.BlockUpdate(s_Bytes, 0, s_Bytes.Length);
            digest.BlockUpdate(new byte[4] { 0x00, 0x00, 0x00, 0x01 }, 0, 4);
            digest.DoFinal(t2, 0);

            Buffer.BlockCopy(t1, 0, digested, 0, t1.Length);
            Buffer.BlockCopy(t2, 0, digested, t1.Length, t2.Length);

            // Sign 1 keeps K positive. Later ToByteArrayUnsigned calls drop any leading zero
            // bytes, so K may serialize shorter than two digest lengths.
            this.Key = new BigInteger(1, digested);
            return this.Key;
        }

        public override Org.BouncyCastle.Math.BigInteger CalculateClientEvidenceMessage()
        {
            if (pubA == null || B == null || S == null || utf8User == null || salt == null)
                throw new Org.BouncyCastle.Crypto.CryptoException("Impossible to compute M1: some data are missing from the previous operations");

            byte[] Nb = N.ToByteArrayUnsigned();
            byte[] gb = g.ToByteArrayUnsigned();
            byte[] Ab = pubA.ToByteArrayUnsigned();
            byte[] Bb = B.ToByteArrayUnsigned();
            // This call recomputes and overwrites Key from S, so M1 always uses a key that matches
            // the current S.
            byte[] Kb = CalculateSessionKey().ToByteArrayUnsigned();

            byte[] ngxor = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(Nb, 0, Nb.Length);
            digest.DoFinal(ngxor, 0);

            byte[] ghash = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(gb, 0, gb.Length);
            digest.DoFinal(ghash, 0);

            // Computes H(N) XOR H(g) byte by byte; both hashes are the digest size, so the lengths
            // match.
            for (int i = 0; i < ngxor.Length; i++)
            {
                ngxor[i] ^= ghash[i];
            }

            byte[] digested = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(utf8User, 0, utf8User.Length);
            digest.DoFinal(digested, 0);

            byte[] m1 = new byte[digest.GetDigestSize()];
            // M1 = H(H(N) xor H(g) | H(identity) | salt | A | B | K).
            digest.BlockUpdate(ngxor, 0, ngxor.Length);
            digest.BlockUpdate(digested, 0, digested.Length);
            digest.BlockUpdate(salt, 0, salt.Length);
            digest.BlockUpdate(Ab, 0, Ab.Length);
            digest.BlockUpdate(Bb, 0, Bb.Length);
            digest.BlockUpdate(Kb, 0, Kb.Length);
            digest.DoFinal(m1, 0);

            M1 = new BigInteger(1, m1);
            return M1;
        }

    }
}
