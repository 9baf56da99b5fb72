using SymeZa;
using SymeZa.SlipstreamRemote;
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// Tracks which authentication methods have succeeded on one connection. Password and DACP are
	/// separate bits, so a connection can hold both at once and each check only changes its own
	/// bit.
	/// </summary>
	internal class SSRAuthentication
	{
		SSRAuthenticationMethod _connectionAuthentication;

		string _authNonce = null;
		string _authLock = "";

		/// <summary>
		/// Construction
		/// </summary>
		internal SSRAuthentication()
		{
		}

		public string AuthNonce
		{
			get
			{
				return _authNonce;
			}
		}

		public bool IsAuthenticatedWithMethod(SSRAuthenticationMethod authMethod)
		{
			// Every bit asked for must be set. Asking for several methods at once is true only if
			// all of them have passed, and asking for no bits at all is always true.
			return ((_connectionAuthentication & authMethod) == authMethod);
		}


		/// <summary>
		/// Generates a 16 character hex nonce that should be included in
		/// every send, to avoid resend of capture packets.
		/// </summary>
		public string GenerateAuthenticationNonce()
		{
			// Eight random bytes are formatted as two eight-digit hex words, which gives the 16
			// characters.
			byte[] nonceBytes = new byte[8];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(nonceBytes);
			}

			// Each half is padded to eight digits, so a low value such as 0x1A still gives
			// "0000001A" and the nonce length is always 16.
			string newNonce = string.Format(CultureInfo.InvariantCulture, "{0:X8}{1:X8}", BitConverter.ToUInt32(nonceBytes, 0), BitConverter.ToUInt32(nonceBytes, 4));
			// Written under the lock that AuthenticateWithPassword also takes, so a check never
			// reads a half-updated nonce.
			lock (_authLock)
			{
				_authNonce = newNonce;
			}

			Logger.Write("Generated Auth Nonce: {0}", _authNonce);

			return newNonce;
		}

		/// <summary>
		/// Attempts to autheticate a connection using HMAC style password.
		/// Note, if this fails, you should fallback to DACP pairing, as the
		/// device will accept either or teh other.
		/// </summary>
		/// <param name="ssrPassword">SSR's password</param>
		/// <param name="passwordHMAC">Device's HMAC version of password, using
		/// Auth-Nonce as key</param>
		/// <returns>Whether this was successful or not</returns>
		public bool AuthenticateWithPassword(string ssrPassword, string passwordHMAC)
		{
			// A missing value clears the Password bit, so an earlier success does not outlive a
			// failed attempt.
			if (ssrPassword == null || passwordHMAC == null)
			{
				_connectionAuthentication &= ~SSRAuthenticationMethod.Password;
				return false;
			}

			try
			{
				lock (_authLock)
				{
					// The nonce is the HMAC key. If no nonce has been generated, the key is null,
					// HMACEncrypt returns null, and the compare fails.
					string ssrHMAC = HMACEncrypt(ssrPassword, _authNonce);
					// The device's HMAC must match exactly in uppercase hex, because ByteToString
					// uses "X2". A lowercase digest from the device will not match.
					if (passwordHMAC.Equals(ssrHMAC))
					{
						_connectionAuthentication |= SSRAuthenticationMethod.Password;
						return true;
					}

					_connectionAuthentication &= ~SSRAuthenticationMethod.Password;
					return false;
				}
			}
			catch (Exception ex)
			{
				Logger.Write("Unexpected error while authenticating with password: {0}", ex);
				lock (_authLock)
				{
					_connectionAuthentication &= ~SSRAuthenticationMethod.Password;
				}
			}
			// Only reached after an exception, with the Password bit already cleared.
			return false;
		}

		/// <summary>
		/// Attempts to autheticate a connection using DACP ID pairing.
		/// Note, if this fails, you should fallback to Password pairing, as the
		/// device will accept either or the other.
		/// </summary>
		/// <param name="ssrDACPID">DACP-ID we use for this instance</param>
		/// <param name="authDACPID">DACP-ID the device has provided to authenticate</param>
		/// <returns>Whether this was successful or not</returns>
		public bool AuthenticateWithDACP(string ssrDACPID, string authDACPID)
		{
			// A missing value clears the DACP bit, as in AuthenticateWithPassword.
			if (ssrDACPID == null || authDACPID == null)
			{
				_connectionAuthentication &= ~SSRAuthenticationMethod.DACP;
				return false;
			}

			try
			{
				lock (_authLock)
				{
					// An exact ordinal match on the DACP-ID; case and whitespace must be
					// identical.
					if (authDACPID.Equals(ssrDACPID))
					{
						_connectionAuthentication |= SSRAuthenticationMethod.DACP;
						return true;
					}

					_connectionAuthentication &= ~SSRAuthenticationMethod.DACP;
					return false;
				}
			}
			catch (Exception ex)
			{
				Logger.Write("Unexpected error while authenticating with DACP: {0}", ex);
				lock (_authLock)
				{
					_connectionAuthentication &= ~SSRAuthenticationMethod.DACP;
				}
				return false;
			}
		}

		/// <summary>
		/// Returns the uppercase hex HMAC-SHA1, which is 40 characters for the 20-byte digest, or
		/// null if anything throws.
		/// </summary>
		private string HMACEncrypt(string message, string key)
		{
			try
			{
				UTF8Encoding utf8E = new UTF8Encoding();
				byte[] keyBytes = utf8E.GetBytes(key);
				byte[] messageBytes = utf8E.GetBytes(message);

				HMACSHA1 sha = new HMACSHA1(keyBytes);
				byte[] hash = sha.ComputeHash(messageBytes);

				return ByteToString(hash);
			}
			catch (Exception ex)
			{
				Logger.Write("Unexpected error while running HMAC encryption: {0}",ex);
				return null;
			}
		} // HMACEncrypt

		private string ByteToString(byte[] buff)
		{
			string sbinary = "";
			int length = buff.Length;
			for (int i = 0; i < length; i++)
				sbinary += buff[i].ToString("X2");
			return (sbinary);
		}

		#region IDisposable interface

		public void Dispose()
		{
			Logger.Write("Disposing SSRAuthentication");

			CleanUpManagedResources();
			CleanUpNativeResources();

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// CleanUpManagedResources method
		/// </summary>
		/// <remarks>This method should be extended by objects that use managed resources</remarks>
		protected virtual void CleanUpManagedResources()
		{
			// After Dispose the lock object is null, so any later call that locks on it throws.
			_authLock = null;
			_authNonce = null;
		}

		/// <summary>
		/// CleanUpNativeResources method
		/// </summary>
		/// <remarks>This method should be extended by objects that use native resources</remarks>
		protected virtual void CleanUpNativeResources()
		{
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~SSRAuthentication()
		{
			CleanUpNativeResources();
		}
		#endregion IDisposable interface
	}
}
