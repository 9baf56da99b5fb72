/*
 * Wraps a UDP socket bound to every local address on one port, IPv4 or IPv6. Receive copies each
 * datagram out of one shared buffer. The Send overloads can run in a robustness mode: the first
 * such send issues an ARP request and pauses, and each send schedules one resend of that packet
 * 250 ms later. A later Send replaces the pending resend, and Receive cancels it. RASocketEvent
 * uses UnsafeHandle to wait for readable data.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

#endregion

namespace SymeZa.AirTunes.Net {
    internal class RAUdpClient : IDisposable {
        //  Fields
        private AddressFamily addressFamily;
        /// <summary>
        /// 64 KB holds the largest possible UDP payload, so ReceiveFrom never truncates a datagram.
        /// </summary>
        private byte[] buffer = new byte[65536];
        private bool isDisposed;
        private Socket socket;
        private IPEndPoint localEndpoint;
        private Timer _resendTimer;
        private object _timeLock = new object();
        /// <summary>
        /// Set before the ARP attempt, so only one ARP request is made per client even if it fails.
        /// </summary>
        private bool _sentARP = false;

        //  Public
        public RAUdpClient(int port) : this(port, AddressFamily.InterNetwork) {
        }

        public RAUdpClient(int port, AddressFamily family) {
            isDisposed = false;

            // Any family other than IPv4 or IPv6 throws ArgumentException, and no socket is
            // created.
            switch (family) {
                case AddressFamily.InterNetwork:
                case AddressFamily.InterNetworkV6:
                    try {
                        socket = new Socket(family, SocketType.Dgram, ProtocolType.Udp);

                        if (family == AddressFamily.InterNetwork) {
                            localEndpoint = new IPEndPoint(IPAddress.Any, port);
                        } else {
                            localEndpoint = new IPEndPoint(IPAddress.IPv6Any, port);
                        }
                    } catch (SocketException) {
                        // Marks the object disposed before rethrowing, so it is never left half
                        // built and usable.
                        isDisposed = true;
                        throw;
                    }
                    Logger.Write("Created socket {0}", socket);
                    // Bind directly to the local address.
                    addressFamily = localEndpoint.AddressFamily;
                    try {
                        socket.Bind(localEndpoint);
                    } catch (SocketException) {
                        // The socket already exists here, so it is closed before the bind failure
                        // is rethrown.
                        socket.Close();
                        isDisposed = true;
                        throw;
                    }
                    Logger.Write("Socket {0} bound to {1}", socket, localEndpoint);
                    break;

                default:
                    throw new ArgumentException("UDP Client initiated with invalid address family.");
            }
        }

        public bool IsDisposed {
            get { return isDisposed; }
        }

        public void Connect(IPEndPoint endPoint) {
            if (endPoint == null) {
                throw new ArgumentNullException("endPoint");
            }
            if (isDisposed) {
                throw new ObjectDisposedException("RAUdpClient");
            }

            socket.Connect(endPoint);
        }

        /// <summary>
        /// Receiving cancels the one-shot resend from the last Send. A packet that arrives within
        /// 250 ms therefore stops the retransmission.
        /// </summary>
        public byte[] Receive(ref IPEndPoint remoteEndPoint) {
            // Stop resend timer
            lock (_timeLock) {
                if (_resendTimer != null) {
                    _resendTimer.Change(-1, -1);
                    _resendTimer.Dispose();
                }
            }

            if (isDisposed) {
                throw new ObjectDisposedException("RAUdpClient");
            }

            EndPoint endPoint;
            // The endpoint must match the socket's family, and ReceiveFrom overwrites it with the
            // sender's address.
            if (addressFamily == AddressFamily.InterNetwork) {
                endPoint = new IPEndPoint(IPAddress.Any, 0);
            } else {
                endPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
            }

            // Blocks until a datagram arrives. The result is trimmed to its exact size, so a
            // 1200-byte packet yields a 1200-byte array.
            int bytes = socket.ReceiveFrom(buffer, ref endPoint);
            remoteEndPoint = (IPEndPoint)endPoint;
            byte[] dgram = new byte[bytes];
            Buffer.BlockCopy(buffer, 0, dgram, 0, bytes);
            return dgram;
        }

        /// <summary>
        /// Exceptions from the ARP step, the send or the timer setup are logged, not thrown, and
        /// the method then returns 0; only argument and disposal errors reach the caller.
        /// </summary>
        public int Send(byte[] dgram, IPEndPoint endPoint, bool networkRobustnessMode) {
            if (dgram == null) {
                throw new ArgumentNullException("dgram");
            }
            if (endPoint == null) {
                throw new ArgumentNullException("endPoint");
            }
            if (isDisposed) {
                throw new ObjectDisposedException("RAUdpClient");
            }

            int returnVal = 0;
            try {
                // Send ARP request for destination address
                if (_sentARP == false && networkRobustnessMode == true) {
                    // Only the first robust send pays for the ARP request and the 100 ms pause.
                    SendARPRequest(endPoint.Address);
                    Thread.Sleep(100);
                }

                // Create dictionary for resend
                Dictionary<string, object> sendData = new Dictionary<string, object>();
                // Resend reads the packet back from the dictionary under the keys "data" and
                // "destination".
                sendData.Add("data", dgram);
                sendData.Add("destination", endPoint);

                // send packet
                returnVal = socket.SendTo(dgram, endPoint);

                // start resend timer
                if (networkRobustnessMode) {
                    lock (_timeLock) {
                        // clean up old timer
                        if (_resendTimer != null) {
                            _resendTimer.Dispose();
                        }

                        // Period Infinite makes the timer fire once after 250 ms. Disposing the
                        // earlier timer means only the latest packet is resent.
                        _resendTimer = new Timer(Resend, sendData, 250, Timeout.Infinite);
                    }
                }
            } catch (Exception e) {
                Logger.Write("Exception while sending: {0}", e);
            }
            return returnVal;
        }

        /// <summary>
        /// Sends to the endpoint set by Connect, and that same endpoint is stored for the resend.
        /// </summary>
        public int Send(byte[] dgram, bool networkRobustnessMode) {
            if (dgram == null) {
                throw new ArgumentNullException("dgram");
            }
            if (isDisposed) {
                throw new ObjectDisposedException("RAUdpClient");
            }

            int returnVal = 0;
            try {
                // Send ARP request for destination address
                if (_sentARP == false && networkRobustnessMode == true) {
                    SendARPRequest(((IPEndPoint)socket.RemoteEndPoint).Address);
                    Thread.Sleep(100);
                }

                // Create dictionary for resend
                Dictionary<string, object> sendData = new Dictionary<string, object>();
                sendData.Add("data", dgram);
                sendData.Add("destination", socket.RemoteEndPoint);

                // send packet
                returnVal = socket.Send(dgram);

                // start resend timer
                if (networkRobustnessMode) {
                    lock (_timeLock) {
                        // clean up old timer
                        if (_resendTimer != null) {
                            _resendTimer.Dispose();
                        }

                        _resendTimer = new Timer(Resend, sendData, 250, Timeout.Infinite);
                    }
                }
            } catch (Exception e) {
                Logger.Write("Exception while sending: {0}", e);
            }
            return returnVal;
        }

        /// <summary>
        /// The six-byte buffer receives the resolved MAC address, which is not used afterward; a
        /// nonzero result from the native call is logged as a failure.
        /// </summary>
        private void SendARPRequest(IPAddress dst) {
            _sentARP = true;

            try {
                Logger.Write("Sending ARP request for {0}", dst);

                byte[] macAdress = new byte[6];
                uint macAdressLen = (uint)macAdress.Length;

                if (WS2_32.SendARP(BitConverter.ToInt32(dst.GetAddressBytes(), 0), 0, macAdress, ref macAdressLen) != 0) {
                    throw new InvalidOperationException("SendARP failed.");
                }
            } catch (Exception e) {
                Logger.Write("Exception during ARP Request: {0}", e);
            }
        }
        
        /// <summary>
        /// Runs on a timer thread and sends the stored packet exactly once, logging failures
        /// instead of throwing.
        /// </summary>
        public void Resend(object state) {
            try {
                var sendData = (Dictionary<string, object>)state;
                byte[] data = (byte[])sendData["data"];
                IPEndPoint destination = (IPEndPoint)sendData["destination"];

                Logger.Write("Resending packet to {0}", destination);
                socket.SendTo(data, destination);
            } catch (Exception e) {
                Logger.Write("Exception while resending packet {0}", e);
            }
        }

        /// <summary>
        /// Reports how many received bytes are waiting to be read.
        /// </summary>
        public int Available {
            get { return socket.Available; }
        }

        public void Close() {
            Dispose();
        }

        //  Internal
        internal IntPtr UnsafeHandle {
            get { return socket.Handle; }
        }

        /// <summary>
        /// Returns a new wrapper on every call, exposing the endpoint passed to Bind rather than
        /// the socket's own endpoint, so a port of 0 is reported as 0.
        /// </summary>
        internal ClientFakeClass Client {
            get { return new ClientFakeClass(localEndpoint); }
        }

        //  IDisposable
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //  Protected
        protected virtual void Dispose(bool disposing) {
            Logger.Write("Disposing socket {0}", socket);
            // The log line runs on every call, but only the first call gets past this check.
            if (isDisposed) return;

            isDisposed = true;
            // The timer and socket are released only on an explicit Dispose; the finalizer path
            // just marks the object disposed.
            if (disposing) {
                lock (_timeLock) {
                    if (_resendTimer != null) {
                        _resendTimer.Dispose();
                    }
                }
                socket.Close();
            }
        }

        ~RAUdpClient() {
            Dispose(false);
        }

        //  Nested Classes
        internal class ClientFakeClass {
            private IPEndPoint endpoint;

            public ClientFakeClass(IPEndPoint ep) {
                endpoint = ep;
            }

            public IPEndPoint LocalEndPoint {
                get {
                    return endpoint;
                }
            }
        }
    }
}
