using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SymeZa.Neurotransmitter
{
	/// <summary>
	/// What the programs need to know about the computer they run on.
	/// </summary>
	public static class LocalSystem
	{
		/// <summary>
		/// OSVersionUnknown is any system that is not Windows. MavericksOrLater is a Mac system,
		/// which no Windows program meets.
		/// </summary>
		public enum OSVersion
		{
			OSVersionUnknown,
			OSVersionWinXP,
			OSVersionWinVista,
			OSVersionWin7,
			OSVersionWin8,
			MavericksOrLater,
		}

		/// <summary>
		/// Windows 8 and every later version (which report 6.2 or more) answer OSVersionWin8.
		/// </summary>
		public static OSVersion LocalOSVersion()
		{
			OperatingSystem os = Environment.OSVersion;
			if (os.Platform != PlatformID.Win32NT)
			{
				return OSVersion.OSVersionUnknown;
			}
			Version v = os.Version;
			if (v.Major < 6)
			{
				return OSVersion.OSVersionWinXP;
			}
			if (v.Major == 6 && v.Minor == 0)
			{
				return OSVersion.OSVersionWinVista;
			}
			if (v.Major == 6 && v.Minor == 1)
			{
				return OSVersion.OSVersionWin7;
			}
			return OSVersion.OSVersionWin8;
		}

		public static bool isSystem64Bit()
		{
			return Environment.Is64BitOperatingSystem;
		}

		public static string OSVersionString()
		{
			return String.Format("{0} ({1}-bit)", Environment.OSVersion.VersionString, isSystem64Bit() ? 64 : 32);
		}

		public static string FrameworkVersion()
		{
			return RuntimeInformation.FrameworkDescription;
		}

		/// <summary>
		/// Opens the address with the program the system has for it (the web browser for a web page).
		/// </summary>
		public static void OpenURL(string url)
		{
			Process.Start(url);
		}
	}
}
