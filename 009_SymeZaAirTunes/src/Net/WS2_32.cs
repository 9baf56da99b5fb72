/*
 * Declares native Winsock functions, Winsock event flags and iphlpapi's SendARP for socket work
 * outside System.Net.Sockets. The static constructor runs WSAStartup before any member of the
 * class is first used. If that fails it throws SocketException, which appears as a
 * TypeInitializationException at that first use.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.Sockets;

namespace SymeZa.AirTunes.Net
{
    internal class WS2_32
    {
        /// <summary>
        /// SetLastError = true on these imports lets Marshal.GetLastWin32Error read the failing
        /// call's error code afterwards.
        /// </summary>
        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int closesocket(IntPtr s);

        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int WSAGetLastError();

        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr socket(int af, int type, int protocol);

        /// <summary>
        /// name is a sockaddr structure as raw bytes and namelen is its length. The caller must
        /// build it in native layout.
        /// </summary>
        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int bind(IntPtr s, byte[] name, int namelen);

        /// <summary>
        /// Converts a 16-bit value from host to network byte order, which sockaddr port fields
        /// need.
        /// </summary>
        [DllImport("ws2_32.dll")]
        internal static extern UInt16 htons(UInt16 hostshort);

        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int WSAConnect(IntPtr s, byte[] name, int namelen, IntPtr lpCallerData, IntPtr lpCalleeData, IntPtr lpSQOS, IntPtr lpGQOS);

        /// <summary>
        /// [In, Out] copies the native writes to buf and from back into the managed arrays. fromlen
        /// holds the size of the from buffer going in and the address length coming out.
        /// </summary>
        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int recvfrom(IntPtr s, [Out] [In] byte[] buf, int len, int flags, [Out] [In] byte[] from, ref int fromlen);

        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int sendto(IntPtr s, byte[] buf, int len, int flags, byte[] to, int tolen);

        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int send(IntPtr s, byte[] buf, int len, int flags);

        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int WSAStartup(short wVersionRequested, ref WSADATA wsaData);

        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr WSACreateEvent();

        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool WSACloseEvent(IntPtr hEvent);

        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool WSASetEvent(IntPtr hEvent);

        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool WSAResetEvent(IntPtr hEvent);

        /// <summary>
        /// Waits on up to cEvent handles. It returns the index of the signalled event, or
        /// WSA_WAIT_TIMEOUT once dwTimeout milliseconds pass.
        /// </summary>
        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern Int32 WSAWaitForMultipleEvents(UInt32 cEvent, IntPtr[] lphEvents, Boolean fWaitAll, UInt32 dwTimeout, Boolean fAlertable);

        /// <summary>
        /// WSAWaitForMultipleEvents' answer when the wait ran out.
        /// </summary>
        internal enum Constants : uint
        {
            WSA_WAIT_TIMEOUT = 0x102
        }

        [Flags]
        internal enum FDNetworkEvents
        {
            /// <summary>
            /// Each flag is a single bit, so several can be combined with | for WSAEventSelect. For
            /// example, FD_READ | FD_CLOSE is 33.
            /// </summary>
            FD_READ = 1 << 0,
            FD_WRITE = 1 << 1,
            FD_OOB = 1 << 2,
            FD_ACCEPT = 1 << 3,
            FD_CONNECT = 1 << 4,
            FD_CLOSE = 1 << 5,
            FD_QOS = 1 << 6,
            FD_GROUP_QOS = 1 << 7,
            FD_ROUTING_INTERFACE_CHANGE = 1 << 8,
            FD_ADDRESS_LIST_CHANGE = 1 << 9
        }

        /// <summary>
        /// DestIP and SrcIP are IPv4 addresses packed into ints. pMacAddr receives the hardware
        /// address. PhyAddrLen holds the buffer size going in and the number of bytes written
        /// coming out.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(int DestIP, int SrcIP, byte[] pMacAddr, ref uint PhyAddrLen);

        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int WSAEventSelect(IntPtr socket, IntPtr hEventObject, FDNetworkEvents lNetworkEvents);


        [DllImport("ws2_32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int ioctlsocket(IntPtr socket, int command, ref uint argp);



        static WS2_32()
        {
            CallWSAStartup();
        }

        public struct WSADATA
        {
            public Int16 wVersion;
            public Int16 wHighVersion;
            /// <summary>
            /// 257 and 129 are the description and status lengths plus one byte for the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
            public String szDescription;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
            public String szSystemStatus;
            [Obsolete]
            public int wMaxSockets;
            [Obsolete]
            public int wMAXUDPDG;
            public IntPtr dwVendorInfo;
        }

        private static void CallWSAStartup()
        {
            WSADATA data = new WSADATA();
            data.wHighVersion = 2;
            data.wVersion = 2;

            int ret = WSAStartup(36, ref data);

            // A nonzero result means failure. The parameterless SocketException picks up the last
            // OS error code.
            if (ret != 0)
            {
                throw new SocketException();
            }
        }
    }
}
