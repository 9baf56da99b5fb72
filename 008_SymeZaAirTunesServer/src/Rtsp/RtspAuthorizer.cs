using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;

namespace SymeZa.AirTunes.Server.Rtsp
{
	//Handles RTSP authorization
	internal class RtspAuthorizer
	{
		private RtspAuthorizer() { }
		
		// The nonces sent in challenges and not yet answered; each is good for one authorization.
		private static readonly HashSet<string> sIssuedNonces = new HashSet<string>();
		
		private static string Password
		{
			get { return Properties.Password; }
		}
		
		private static bool PasswordEnabled
		{
			get { return Properties.PasswordEnabled; }
		}
		
		public static bool IsRequestAuthorized(RtspRequest request)
		{
			if(PasswordEnabled == false)
			{
				return true;
			}
			
			string authHeader = request.GetHeaderValue("Authorization");
			if(authHeader == null)
			{
				return false;
			}
			
			return IsAuthStringGood(authHeader);
		}
		
		public static Dictionary<string, string> GenerateUnauthorizedHeaders()
		{
			if(PasswordEnabled == false)
			{
				return null;
			}
			
			string headerVal = string.Format(CultureInfo.InvariantCulture, @"Digest realm=""raop"", nonce=""{0}""", GenerateNonce());
			Dictionary<string, string> result = new Dictionary<string,string>
			{
				{ "WWW-Authenticate", headerVal }
			};
			return result;
		}
		
		private static string GenerateNonce()
		{
			int length = 40;
			StringBuilder builder = new StringBuilder();
			byte[] randomBytes = new byte[length];
			using(RandomNumberGenerator random = RandomNumberGenerator.Create())
			{
				random.GetBytes(randomBytes);
			}
			for(int ii=0; ii<length; ++ii)
			{
				builder.Append("0123456789ABCDEF"[randomBytes[ii] % 16]);
			}
			string nonce = builder.ToString();
			lock(sIssuedNonces)
			{
				sIssuedNonces.Add(nonce);
			}
			return nonce;
		}
		
		public static bool IsAuthStringGood(string authString)
		{
			// The authString is an HTTP digest string.
			// It looks something like this:
			// Authorization: Digest username="username", realm="raop", nonce="7C469F76913B9D0A0C16F342F6A30EF3", uri="*", cnonce="1DD9F3DC256A04306BE2291312B20052", nc=00000001, qop=auth, response="e95d82de2b6c764401c4a06cf71f5d08"
			
			//Split the string up into parameters
			
			string digestPrefix = "Digest ";
			if(authString.StartsWith(digestPrefix, StringComparison.OrdinalIgnoreCase) == false)
			{
				return false;
			}
			//Remove the "Digest "
			string keyValuePairs = authString.Substring(digestPrefix.Length);
			
			string[] pairs = keyValuePairs.Split(new string[]{", "}, StringSplitOptions.RemoveEmptyEntries);
			Dictionary<string, string> authDict = new Dictionary<string, string>();
			foreach(string pair in pairs)
			{
				int firstEqualIndex = pair.IndexOf("=", StringComparison.OrdinalIgnoreCase);
				if(firstEqualIndex != -1)
				{
					string key = pair.Substring(0, firstEqualIndex);
					// -3 = 1 for '=' and 2 for '"'
					int subStringLength = pair.Length - (key.Length + 3);
					if(subStringLength > 0)
					{
						//+2 = 1 for '=' and 1 for '"'
						string val = pair.Substring(key.Length + 2, subStringLength);
						authDict.Add(key, val);
					}
				}
			}
			
			if(authDict.ContainsKey("username") == false)
			{
				return false;
			}
			if(authDict.ContainsKey("response") == false)
			{
				return false;
			}
			if(authDict.ContainsKey("nonce") == false)
			{
				return false;
			}
			
			//Calculate the authString we expect to see
			
			//If we change to a "user", the username probably would come from there, which is why we didn't hardcode it
			string firstHashable = string.Format(CultureInfo.InvariantCulture, "{0}:raop:{1}", authDict["username"], Password);
			string secondHashable = "OPTIONS:*";
			string firstHash = ComputeHash(firstHashable);
			string secondHash = ComputeHash(secondHashable);
			
			string toHashLast = string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", firstHash, authDict["nonce"], secondHash);
			string finalHash = ComputeHash(toHashLast);
			
			if(string.Equals(finalHash, authDict["response"], StringComparison.OrdinalIgnoreCase) == false)
			{
				return false;
			}
			//Only a nonce this server issued, and only once
			lock(sIssuedNonces)
			{
				return sIssuedNonces.Remove(authDict["nonce"]);
			}
		}
		
		private static string ComputeHash(string str)
		{
			//Computes an MD5 hash, on UTF8 encoded bytes, and returns a hexadecimal uppercase string
			MD5 md5 = MD5.Create();
			byte[] utf8 = Encoding.UTF8.GetBytes(str);
			byte[] hashed = md5.ComputeHash(utf8);
			StringBuilder hexStringBuilder = new StringBuilder();
			for(int ii=0; ii<hashed.Length; ++ii)
			{
				hexStringBuilder.Append(hashed[ii].ToString("X2", CultureInfo.InvariantCulture));
			}
			
			return hexStringBuilder.ToString();
		}
	}
}
