/*
 * Chooses local IP addresses for network use: it lists the host's own addresses from DNS,
 * classifies addresses as LAN or loopback, and orders a resolved host's addresses.
 * BestLocalAddressForAdddress ties these together by filtering local addresses to the remote
 * address's family and preferring one that IPAddressIsLan accepts. All members are static and keep
 * no state beyond the preferred address family setting.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace SymeZa.AirTunes.Net
{
    class NetworkAddress
    {
        /// <summary>
        /// Private so the class is never instantiated; callers use the static members.
        /// </summary>
        private NetworkAddress()
        {
        }

        static AddressFamily mPreferredAddressFamily = AddressFamily.InterNetwork;
        public static AddressFamily PreferredAddressFamily
        {
            get { return mPreferredAddressFamily; }
            set { mPreferredAddressFamily = value; }
        }

        public static IPAddress BestLocalAddressForAdddress(IPAddress remoteAddress)
        {
            bool ipV4 = false;
            bool ipV6 = false;

            if (remoteAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                ipV6 = true;
            }
            else if (remoteAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                ipV4 = true;
            }

            // Families other than IPv4 and IPv6 are rejected before any DNS lookup.
            if (!ipV4 && !ipV6)
            {
                throw new ApplicationException("No valid address family for remote address");
            }

            IPAddress[] addressList = GetLocalIPAddressList(ipV4, ipV6);

            foreach (IPAddress address in addressList)
            {
                if (IPAddressIsLan(address))
                {
                    return address;
                }
            }

            if (addressList.Length > 0)
            {
                return addressList[0];
            }

            // Reached when the host has no address of the remote's family.
            throw new ApplicationException("Couldn't find a local address.");
        }

        public static IPAddress[] GetLocalIPAddressList(bool ipV4, bool ipV6)
        {
            // Resolves this machine's own name, so the result order is whatever the resolver
            // returns.
            IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());

            var addressList = new List<IPAddress>();

            foreach (IPAddress address in hostEntry.AddressList)
            {
                if (ipV4 && address.AddressFamily == AddressFamily.InterNetwork)
                {
                    addressList.Add(address);
                }
                else if (ipV6 && address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    addressList.Add(address);
                }
            }

            return addressList.ToArray();
        }

        public static bool IPAddressIsLan(IPAddress addr)
        {
            if (addr.AddressFamily == AddressFamily.InterNetwork)
            {
                string addrStr = addr.ToString();

                // Private IPv4 ranges and loopback count as LAN. The 172 test masks the second
                // byte: 172.20.x.x gives 20 & 0xF0 = 16 and passes, while 172.32.x.x gives 32 and
                // fails, covering 172.16 through 172.31.
                if (addrStr.StartsWith("192.168.", StringComparison.OrdinalIgnoreCase) ||
                    (addr.GetAddressBytes()[0] == 172 && (addr.GetAddressBytes()[1] & 0xF0) == 16) ||
                    addrStr.StartsWith("10.", StringComparison.OrdinalIgnoreCase) ||
                    addrStr.StartsWith("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                    addrStr.StartsWith("LOCALHOST", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return false;
            }
            else if (addr.AddressFamily == AddressFamily.InterNetworkV6)
            {
                string addrStr = addr.ToString();

                // Link-local addresses and text starting with ::1 count as LAN for IPv6.
                if (addr.IsIPv6LinkLocal || addrStr.StartsWith("::1", StringComparison.OrdinalIgnoreCase) ||
                    addrStr.StartsWith("LOCALHOST", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        public static IPAddress[] SortedAddressFromHostEntry(IPHostEntry he)
        {
            var comparer = new NetworkAddressComparer(AddressFamily.InterNetwork);

            // When the OS supports IPv6 the addresses are copied in their original order with no
            // filtering or sorting.
            if (Socket.OSSupportsIPv6)
            {
                var addresses = new IPAddress[he.AddressList.Length];
                for (int i = 0; i < he.AddressList.Length; i++)
                {
                    addresses[i] = he.AddressList[i];
                }
                return addresses;
            }
            else
            {
                var addressList = new List<IPAddress>();
                foreach (IPAddress addr in he.AddressList)
                {
                    // IPv6 entries are logged and dropped because the OS cannot use them.
                    if (addr.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        Logger.Write("Skipping unsupported IPv6 address {0}", addr);
                    }
                    else
                    {
                        addressList.Add(addr);
                    }
                }

                IPAddress[] addresses = addressList.ToArray();

                Array.Sort(addresses, comparer);
                Logger.Write("Sorting addresses:");
                foreach (IPAddress addr in addresses)
                {
                    Logger.Write("{0}", addr);
                }

                return addresses;
            }
        }
    }
}
