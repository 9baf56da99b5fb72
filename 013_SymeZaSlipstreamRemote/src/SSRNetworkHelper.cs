/*
 * Holds the networking pieces shared by the client and connection code. These are the Bonjour
 * service type and domain that are browsed for, and the UTF-8 write and byte-wise line read used
 * by the handshake. There is also a WMI lookup of an adapter's hardware address, used as the local
 * ID, and the rules for choosing which of a host's addresses to connect to.
 * GetBestIPAddressFromList takes the first entry from SortedAddressFromHostEntry, whose order
 * depends on whether the OS supports IPv6.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Management;

using SymeZa;
using SymeZa.SlipstreamRemote;

namespace SymeZa.SlipstreamRemote
{
    /// <summary>
    /// Static Class with convenience methods for networking
    /// </summary>
    internal static class SSRNetworkHelper
    {
        #region string constants

        /// <summary>
        /// The service type and the domain both end in a dot, as Zeroconf browse arguments are
        /// written.
        /// </summary>
        internal const string kSSRServiceString = "_slipstreamrem._tcp.";
        internal const string kLocalLinkDomain = "local.";

        #endregion

        #region integer constants

        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes.
        /// </summary>
        internal const int kMaxMessageSize = 5 * 1024 * 1024; // 5MB messages

        #endregion

        #region Read and Write Helpers

        /// <summary>
        /// Sends a utf8 message down a provided stream
        /// </summary>
        /// <param name="message"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        internal static bool SendUTF8String(string message, NetworkStream stream)
        {
            try
            {
                // No newline is added, so callers append "\n" themselves. Any exception, including
                // a write on a closed stream, gives false instead of throwing.
                byte[] messageBytes = Encoding.UTF8.GetBytes(message);

                stream.Write(messageBytes, 0, messageBytes.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads one line, without its newline, a byte at a time so that nothing after it is
        /// taken from the stream. Null at the end of the stream.
        /// </summary>
        internal static string ReadUTF8Line(NetworkStream stream)
        {
            var line = new System.IO.MemoryStream();
            int b;
            // The newline byte ends the loop and is not stored. A -1 from ReadByte, meaning end of
            // stream, returns null even if some bytes were already read.
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                    return null;
                line.WriteByte((byte)b);
            }
            // Decoding after the loop keeps multi-byte characters whole. A trailing carriage
            // return is dropped, so "OK\r\n" and "OK\n" both give "OK".
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }

        #endregion

        #region network interface helpers

        /// <summary>
        /// Get HWAddr of the default interface.
        /// </summary>
        /// <returns></returns>
        internal static string GetDefaultInterfaceAddress()
        {
            string hw_addr = null;
            // Starting below zero means the first adapter with a MAC address is taken even if it
            // scores 0.
            int score = -1;

            try
            {
                // Reads WMI Win32_NetworkAdapterConfiguration instances. Any failure during the
                // query or the loop is swallowed below, leaving the best address found so far.
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    if (mo["MacAddress"] == null)
                        continue;

                    // One point each for IPEnabled being true, an IPAddress value and a
                    // DNSHostName value, so scores run from 0 to 3.
                    int localScore = 0;
                    if (mo["IPEnabled"] != null && (bool)mo["IPEnabled"]) localScore++;
                    if (mo["IPAddress"] != null) localScore++;
                    if (mo["DNSHostName"] != null) localScore++;

                    // Strictly greater, so among equal scores the first adapter enumerated wins;
                    // for example, scores 3, 1, 3 keep the first adapter.
                    if (localScore > score)
                    {
                        hw_addr = mo["MacAddress"].ToString();
                        score = localScore;
                    }
                }
            }
            catch (Exception) { }
            
            // Colons are removed, so "0A:0B:0C:0D:0E:0F" becomes "0A0B0C0D0E0F". Null is returned
            // when no adapter had a MAC address.
            if (hw_addr != null)
                hw_addr = hw_addr.Replace(":", "");
            return hw_addr;
        }

        /// <summary>
        /// This takes a host entry, and gives you the best possible IPAddress to connect to (or null) - removed from the dest selector so it could
        /// be used by other people.
        /// </summary>
        /// <param name="he"></param>
        /// <returns></returns>
        internal static IPAddress GetBestIPAddressFromList(IPHostEntry he)
        {
            IPAddress[] addresses = SortedAddressFromHostEntry(he);
            // Null when the list is empty, as with a host entry that has no addresses, or only
            // IPv6 ones when the OS lacks IPv6 support.
            if (addresses.Length != 0)
                return addresses[0];

            // If we fall through to this, we find nothing useful.
            return null;
        }


        private class NetworkAddressComparer : IComparer<IPAddress>
        {
            private AddressFamily mPreferredAddressFamily;

            public NetworkAddressComparer()
            {
                mPreferredAddressFamily = AddressFamily.InterNetwork;
            }

            public NetworkAddressComparer(AddressFamily preferredAddressFamily)
            {
                mPreferredAddressFamily = preferredAddressFamily;

                // Any family other than IPv4 or IPv6 falls back to IPv4.
                if (mPreferredAddressFamily != AddressFamily.InterNetwork && mPreferredAddressFamily != AddressFamily.InterNetworkV6)
                    mPreferredAddressFamily = AddressFamily.InterNetwork;
            }

            /// <summary>
            /// Addresses of the preferred family come first, then a LAN address before a non-LAN
            /// one, then text order. The LAN test checks x before y, so when both are LAN, x is
            /// placed first.
            /// </summary>
            public int Compare(IPAddress x, IPAddress y)
            {
                //Return the preferred address first.
                if (x.AddressFamily == mPreferredAddressFamily && y.AddressFamily != mPreferredAddressFamily)
                    return -1;
                else if (y.AddressFamily == mPreferredAddressFamily && x.AddressFamily != mPreferredAddressFamily)
                    return 1;

                //Return LAN address first.
                if (IPAddressIsLan(x))
                    return -1;
                else if (IPAddressIsLan(y))
                    return 1;

                return x.ToString().CompareTo(y.ToString());
            }

            public static bool IPAddressIsLan(IPAddress addr)
            {
                if (addr.AddressFamily == AddressFamily.InterNetwork)
                {
                    string ipAddr = addr.ToString();
                    if (ipAddr.StartsWith("192.168.", StringComparison.OrdinalIgnoreCase) ||
                        ipAddr.StartsWith("172.16.", StringComparison.OrdinalIgnoreCase) ||
                        ipAddr.StartsWith("10.", StringComparison.OrdinalIgnoreCase) ||
                        ipAddr.StartsWith("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                        ipAddr.StartsWith("LOCALHOST", StringComparison.OrdinalIgnoreCase))
                        return true;
                    else
                        return false;
                }
                else if (addr.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    string ipAddr = addr.ToString();
                    if (addr.IsIPv6LinkLocal || ipAddr.StartsWith("::1", StringComparison.OrdinalIgnoreCase) || ipAddr.StartsWith("LOCALHOST", StringComparison.OrdinalIgnoreCase))
                        return true;
                    else
                        return false;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// Sort the addresses by preference
        /// </summary>
        public static IPAddress[] SortedAddressFromHostEntry(IPHostEntry he)
        {
            // Always built to prefer IPv4, but used only in the branch without IPv6 support.
            NetworkAddressComparer nc = new NetworkAddressComparer(AddressFamily.InterNetwork);

            // With IPv6 support, the addresses are copied in host-entry order, IPv6 included, and
            // no sorting is done.
            if (Socket.OSSupportsIPv6) {

                IPAddress[] sortedAddresses = new IPAddress[he.AddressList.Length];
                for (int i = 0; i < he.AddressList.Length; i++)
                {
                    sortedAddresses[i] = he.AddressList[i];
                }

                return sortedAddresses;
            }

            // Sort ipv4 addresses by preference
            List<IPAddress> addresses = new List<IPAddress>();
            foreach (IPAddress ip in he.AddressList)
            {
                // Without IPv6 support, IPv6 entries are logged and left out, and the rest are
                // then sorted with the comparer.
                if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                    Logger.Write("Skipping unsupported IPv6 address {0}", ip);
                else
                    addresses.Add(ip);
            }

            IPAddress[] sortedAddressV4 = addresses.ToArray();

            Array.Sort(sortedAddressV4, nc);
            Logger.Write("Sorting addresses:");
            // Each address is logged in its final order.
            foreach (IPAddress add in sortedAddressV4)
                Logger.Write("{0}", add);

            return sortedAddressV4;
        }

        #endregion
    }
}
