using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace SymeZa.AirTunes.Net
{
    internal class NetworkAddressComparer : IComparer<IPAddress>
    {
        /// <summary>
        /// Always holds IPv4 or IPv6, because both constructors guarantee it.
        /// </summary>
        private AddressFamily mPreferredAddressFamily;

        public NetworkAddressComparer()
        {
            mPreferredAddressFamily = AddressFamily.InterNetwork;
        }

        public NetworkAddressComparer(AddressFamily preferredAddressFamily)
        {
            mPreferredAddressFamily = preferredAddressFamily;
            // Any other family, such as Unix or Unspecified, falls back to IPv4, so Compare always
            // has a real family to prefer.
            if ((mPreferredAddressFamily != AddressFamily.InterNetwork) &&
                (mPreferredAddressFamily != AddressFamily.InterNetworkV6))
            {
                mPreferredAddressFamily = AddressFamily.InterNetwork;
            }
        }

        public int Compare(IPAddress x, IPAddress y)
        {
            if ((x.AddressFamily == mPreferredAddressFamily) &&
                (y.AddressFamily != mPreferredAddressFamily))
            {
                return -1;
            }

            if ((y.AddressFamily == mPreferredAddressFamily) &&
                (x.AddressFamily != mPreferredAddressFamily))
            {
                return 1;
            }

            bool xIsLan = NetworkAddress.IPAddressIsLan(x);
            bool yIsLan = NetworkAddress.IPAddressIsLan(y);

            if (xIsLan && !yIsLan)
            {
                return -1;
            }

            if (yIsLan && !xIsLan)
            {
                return 1;
            }

            // This is the last tie-break; identical text forms give 0.
            return x.ToString().CompareTo(y.ToString());
        }
    }
}
