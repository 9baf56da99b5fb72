/*
 * Base for UDP receivers. It binds the preferred port if it can, else a port the OS picks, and
 * reads packets on its own thread. For each packet it raises ReceivedPacket and then calls the
 * subclass's HandlePacket. The read loop ends when the reader throws a close exception, and then
 * sets mStopEvent. Stop blocks on that event before closing the socket, so the read loop must
 * already be ending when Stop is called.
 */
using System;

namespace SymeZa.AirTunes
{
	namespace Server
	{
		using System;
		using System.Net;
		using System.Net.Sockets;
		using System.Net.NetworkInformation;
		using System.Threading;
		
		internal abstract class UdpConnection : IDisposable
		{
			protected UdpClient mUdpClient;
			private IPNetworking.UdpClientReader mUdpClientReader;
			/// <summary>
			/// Manual reset, so once set every later Stop call returns at once.
			/// </summary>
			private EventWaitHandle mStopEvent = new EventWaitHandle (false, EventResetMode.ManualReset);

			public event ReceivedPacket ReceivedPacket;

			/// <summary>
			/// A negative value skips the preferred bind and goes straight to an OS-chosen port.
			/// </summary>
			protected abstract int PreferredPort {
				get;
			}
			
			protected UdpConnection (IPNetworking.SyncCloseSignaler closeSignaler, AddressFamily family)
			{
				// Called from the base constructor, before the subclass constructor runs, so
				// overrides must not rely on subclass fields.
				if (PreferredPort >= 0) {
					try {
						// Not shared (Mono shares a port by default), so that a second connection
						// falls back to another port, not into the first one's packets.
						mUdpClient = new UdpClient (family) { ExclusiveAddressUse = true };
						mUdpClient.Client.Bind (new IPEndPoint (family == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, PreferredPort));
					} catch (SocketException ex) {
						// Only a busy port falls back to another port; other socket errors
						// propagate.
						if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse) {
							mUdpClient.Close ();
							mUdpClient = null;
						} else {
							throw;
						}
					}
				}
				if (mUdpClient == null) {
					mUdpClient = new UdpClient (0, family);
				}
				Logger.SharedLogger.Write("{0} - setup UDP connection on {1}", GetType (), mUdpClient.Client.LocalEndPoint);
				mUdpClientReader = new IPNetworking.UdpClientReader (mUdpClient, closeSignaler);
			}
			
			/// <summary>
			/// The port actually bound, for telling the peer where to send.
			/// </summary>
			public int Port {
				get { return ((IPEndPoint)mUdpClient.Client.LocalEndPoint).Port; }
			}
			
			protected abstract void HandlePacket (byte[] packetData);
			
			/// <summary>
			/// A foreground thread, so it keeps the process alive until the read loop ends.
			/// </summary>
			public virtual void Run ()
			{
				ThreadStart start = new ThreadStart (RunThread);
				Thread thread = new Thread (start);
				thread.Start ();
			}
			
			public virtual void Stop ()
			{
				mStopEvent.WaitOne ();
				mUdpClient.Close ();
			}

			private void RunThread ()
			{
				Boolean running = true;
				while (running) {
					try {
						IPEndPoint remoteIPEndPoint;
						// The starting endpoint matches the socket's family and is passed by ref
						// to the reader.
						if (mUdpClient.Client.AddressFamily == AddressFamily.InterNetwork) {
							remoteIPEndPoint = new IPEndPoint (IPAddress.Any, 0);
						} else {
							remoteIPEndPoint = new IPEndPoint (IPAddress.IPv6Any, 0);
						}
						Byte[] packetData = mUdpClientReader.RecieveMessage (ref remoteIPEndPoint);
						// Listeners are notified before the packet is handled.
						OnReceivedPacket ();
						HandlePacket (packetData);
					} catch (SyncClosedException) {
						running = false;
					} catch (IPNetworking.AirTunesConnectionClosedException) {
						running = false;
					}
				}
				mStopEvent.Set ();
			}

			protected virtual void OnReceivedPacket ()
			{
				if (ReceivedPacket != null) {
					ReceivedPacket (this);
				}
			}
			#region IDisposable implementation

			public void Dispose ()
			{
				Dispose (true);
				GC.SuppressFinalize (this);
			}

			/// <summary>
			/// Releases the socket and the stop event; the read thread must have ended first, or
			/// its next read uses a closed client.
			/// </summary>
			protected virtual void Dispose (bool disposing)
			{
				if (disposing) {
					((IDisposable)mUdpClient).Dispose ();
					mStopEvent.Dispose ();
				}
			}

			~UdpConnection ()
			{
				Dispose (false);
			}

			#endregion
		}
	}
}
