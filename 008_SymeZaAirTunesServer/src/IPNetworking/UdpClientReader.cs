/*
 * Receives one UDP datagram at a time in a way a close signal can interrupt. It starts an
 * asynchronous receive, blocks on the shared close signaler until either the datagram arrives or
 * close is signalled, and then completes the receive.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Net;

namespace SymeZa.AirTunes.Server.IPNetworking {
    internal class UdpClientReader {
        UdpClient mUdpClient;
        SyncCloseSignaler mCloseSignaler;
        public UdpClientReader (UdpClient client, SyncCloseSignaler closeSignaler) {
            mUdpClient = client;
            mCloseSignaler = closeSignaler;
        }
        
        /// <summary>
        /// Blocks until a datagram arrives and fills remoteEP with the sender's address. A close
        /// signal throws SyncClosedException from the wait, and this method does not catch it.
        /// </summary>
        public byte[] RecieveMessage (ref System.Net.IPEndPoint remoteEP) {
            try {
                IAsyncResult asyncResult = mUdpClient.BeginReceive (new AsyncCallback (SyncCloseSignaler.NothingAsyncCb), null);
                mCloseSignaler.WaitOnAsyncResult (asyncResult);
                return mUdpClient.EndReceive (asyncResult, ref remoteEP);
            } catch (System.IO.IOException ioException) {
                throw new AirTunesConnectionClosedException ("IO exception on RecieveMessage", ioException);
            } catch (System.Net.Sockets.SocketException sockException) {
                throw new AirTunesConnectionClosedException ("SocketException exception on RecieveMessage", sockException);
            }
        }
        
        
    }
}
