/*
 * Tests whether a socket is still connected. A socket that reports readable but has no bytes
 * waiting means the peer has closed, and any exception counts as disconnected.
 */
using System;
using System.Net.Sockets;

namespace SymeZa.AirTunes.Net
{
    internal static class SocketExtensions
    {
        public static bool IsConnected(this Socket socket)
        {

            try
            {
                return !(socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (Exception)
            {
                return false; 
            }
        }
    }
}
