using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace SymeZa.Neurotransmitter
{
	public static class NetworkSettings
	{
		/// <summary>
		/// The hardware address of the first working network interface (loopback aside), as twelve
		/// hex digits ("001122AABBCC"), or with colons ("00:11:22:AA:BB:CC"); null if there is none.
		/// </summary>
		public static string PrimaryMacAddress(bool withColons = false)
		{
			var addresses = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
				.OrderBy(n => n.OperationalStatus == OperationalStatus.Up ? 0 : 1)
				.Select(n => n.GetPhysicalAddress().GetAddressBytes());
			byte[] mac = addresses.FirstOrDefault();
			if (mac == null)
			{
				return null;
			}
			return String.Join(withColons ? ":" : "", mac.Select(b => b.ToString("X2")));
		}
	}
}
