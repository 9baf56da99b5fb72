// Stand-in for the Merkator.Crypto library's Curve25519Donna: the one call that pair-verify makes, the
// X25519 function over 32-byte keys, handed on to Portable.BouncyCastle.
using Org.BouncyCastle.Math.EC.Rfc7748;

namespace Merkator.Crypto
{
	public static class Curve25519Donna
	{
		/// <summary>
		/// Writes X25519(secret, basepoint) to output; with the curve's base point (9) it gives the public key.
		/// </summary>
		public static unsafe void curve25519_donna(byte* output, byte* secret, byte* basepoint)
		{
			var k = new byte[X25519.ScalarSize];
			var u = new byte[X25519.PointSize];
			var r = new byte[X25519.PointSize];
			for (int i = 0; i < k.Length; i++) {
				k[i] = secret[i];
				u[i] = basepoint[i];
			}
			X25519.ScalarMult(k, 0, u, 0, r, 0);
			for (int i = 0; i < r.Length; i++) {
				output[i] = r[i];
			}
		}
	}
}
