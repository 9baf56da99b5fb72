using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace SymeZa.AirTunes.Server.IPNetworking
{
	/// <summary>
	/// Synchronized access to a UdpClient.  Allows the ability to perform blocking
	/// asynchronous reads on a udp port, that can be unblocked when requested.
	/// </summary>
	internal class UdpClientReader
	{
#region member variables

		private UdpClient mUdpClient;

		private SyncCloseSignaler mCloseSignaler;

#endregion member variables

#region constructors

		public UdpClientReader(UdpClient client, SyncCloseSignaler closeSignaler)
		{
			mUdpClient = client;
			mCloseSignaler = closeSignaler;
		}

#endregion constructors

#region public methods

		/// <summary>
		/// Blocks and waits for data to be recieved from a UDP port.  This method doesn't return
		/// until a message is recieved.
		/// </summary>
		public byte[] RecieveMessage(ref IPEndPoint remoteEP)
		{
			try
			{
				// The receive is started asynchronously so the wait that follows can be released
				// by the close signaler instead of blocking inside the socket.
				IAsyncResult readResult = mUdpClient.BeginReceive(new AsyncCallback(SyncCloseSignaler.NothingAsyncCb), null);

				// Waits until data arrives or a close is signalled. A close may cause EndReceive
				// to throw, and that error is wrapped below.
				mCloseSignaler.WaitOnAsyncResult(readResult);

				return mUdpClient.EndReceive(readResult, ref remoteEP);
			}
			catch (IOException e)
			{
				// IOException and SocketException are both reported as a closed connection so
				// callers have one failure type to handle.
				throw new AirTunesConnectionClosedException("IO exception on RecieveMessage", e);
			}
			catch (SocketException e)
			{
				throw new AirTunesConnectionClosedException("SocketException exception on RecieveMessage", e);
			}
		}

#endregion public methods
	}
}
