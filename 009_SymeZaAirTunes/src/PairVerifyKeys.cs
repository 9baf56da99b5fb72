using Org.BouncyCastle.Math.EC.Rfc7748;

namespace SymeZa.AirTunes
{
    partial class PairVerify
    {
        /// <summary>
        /// The X25519 public key of a 32-byte secret: the secret times the curve's base point.
        /// </summary>
        private void c25519_public(byte[] public_key, byte[] secret_key)
        {
            X25519.ScalarMultBase(secret_key, 0, public_key, 0);
        }
    }
}
