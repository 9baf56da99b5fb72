/*
 * Binds a UDP socket for IPv4 and, where the platform supports it, one for IPv6 on the same port
 * number, starting just above the subclass's preferred port. It runs one background receive loop
 * per bound socket, and each loop passes every non-empty datagram to the subclass's HandlePacket
 * after raising ReceivedPacket. Outgoing data goes either to an explicit endpoint through the
 * socket of the matching address family, or through whichever socket Connect last attached to a
 * remote endpoint. The constructor binds the sockets, Run starts the loops, Stop closes the
 * sockets and waits for the loops to end, and Dispose releases the sockets.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SymeZa.AirTunes.Net
{
    abstract class UdpConnection : IDisposable
    {
        #region Members

        UdpClient _udpClient4;
        UdpClient _udpClient6;

        /// <summary>
        /// Null until Connect is called; after that it refers to one of the two bound sockets, not
        /// a third one.
        /// </summary>
        UdpClient _currentConnection;

        #endregion

        /// <summary>
        /// One receive loop for each bound socket, IPv4 and (where there is one) IPv6.
        /// </summary>
        private List<Thread> mRecThreads = new List<Thread>();
        private Object sendLock = new Object();
        /// <summary>
        /// Set by Run so that Stop only joins threads when receive loops were actually started.
        /// </summary>
        private Boolean mRecThreadRunning;

        /// <summary>
        /// Read from the base constructor, which runs before any subclass constructor body, so an
        /// override must not depend on fields the subclass constructor assigns.
        /// </summary>
        protected abstract int PreferredPort { get; }
        protected abstract void HandlePacket(IPEndPoint remoteEndPoint, byte[] packetData);

        protected UdpConnection()
        {
            this.BindSocketsToPort(PreferredPort);
            Logger.Write("{0} - setup UDP connection on {1}, {2}",
                this.GetType(), _udpClient4.Client.LocalEndPoint, _udpClient6 == null ? null : _udpClient6.Client.LocalEndPoint);
        }

        private void BindSocketsToPort(int port)
        {
            bool success = false;
            int tryCount = 0;
            // With a positive preferred port such as 6000, the first attempt binds 6001. If that
            // port is busy, the catch block raises it to 6002, and the increment at the top of the
            // next pass tries 6003. A preferred port of zero or below skips straight to random
            // ports.
            int maxRetryWithConsecutivePorts = (port <= 0) ? 0 : 100; // we try to use consequtive ports (to work behind firewalls), but later try random ones (in case there's a conflict)
            var rand = new Random();
            do
            {
                try
                {
                    if (maxRetryWithConsecutivePorts > 0)
                    {
                        maxRetryWithConsecutivePorts--;
                        port++;
                    }
                    else
                    {
                        // Random.Next(65535) returns 0 to 65534, so random attempts cover ports 1
                        // to 65535.
                        port = rand.Next(65535) + 1;
                    }
                    Logger.Write("Attempting port {0}", port);
                    tryCount++;

                    _udpClient4 = new UdpClient(port);
                    try
                    {
                        // Binds IPv6 on the same port number as the IPv4 socket just created, so
                        // Port describes both sockets.
                        _udpClient6 = new UdpClient(port, AddressFamily.InterNetworkV6);
                    }
                    catch (SocketException e)
                    {
                        Logger.Write("No IPv6");
                        // Only a missing IPv6 stack is tolerated, and the object then runs on IPv4
                        // alone. Any other IPv6 error reaches the outer catch, which drops both
                        // sockets so the pair is retried together on the next port.
                        if (e.SocketErrorCode != SocketError.AddressFamilyNotSupported)
                        {
                            throw;
                        }

                        if (_udpClient6 != null)
                            _udpClient6.Dispose();
    
                        _udpClient6 = null;
                    }

                    success = true;
                }
                catch (SocketException e)
                {
                    success = false;
                    if (e.SocketErrorCode == SocketError.AddressAlreadyInUse && port != 0)
                    {
                        if (_udpClient4 != null)
                            _udpClient4.Dispose();

                        _udpClient4 = null;

                        if (_udpClient6 != null)
                            _udpClient6.Dispose();

                        _udpClient6 = null;

                        port++;
                        // An in-use failure counts twice, once here and once at the top of the
                        // loop, so this limit and the 2000 below are reached after fewer ports
                        // than their values suggest.
                        if (++tryCount > 20)
                            port = 0;
                    }
                    else 
                    {
                        throw;
                    }
                }

                // Ends the loop with a SpeakerException instead of retrying forever when no free
                // port is found.
                if (tryCount > 2000)
                {
                    throw new SpeakerException(string.Format("Couldn't bind ports after {0} tries on {1}", tryCount, GetType()));
                }
            } while (!success);
        }

        /// <summary>
        /// Taken from the IPv4 socket, which always exists once the constructor has returned.
        /// </summary>
        public int Port { get { return ((IPEndPoint)_udpClient4.Client.LocalEndPoint).Port; } }


        public virtual void Run()
        {
            Logger.Write("Ready to start run thread on port {0}", Port);
            mRecThreadRunning = true;
            foreach (UdpClient client in new UdpClient[] { _udpClient4, _udpClient6 })
            {
                if (client == null)
                    continue;
                // Each receive loop runs on a background thread, so an open socket does not keep
                // the process alive.
                var th = new Thread(() => RunThread(client));
                th.IsBackground = true;
                th.Start();
                mRecThreads.Add(th);
            }
            Logger.Write("Started run thread on port {0}", Port);
        }


        public virtual void Stop()
        {
            Logger.Write("{0} - Stop()", this.GetType());
            // Closing the sockets ends the receive loops, which block in Receive until then.
            if (_udpClient4 != null)
                _udpClient4.Close();
            if (_udpClient6 != null)
                _udpClient6.Close();

            if (mRecThreadRunning)
            {
                // Blocks until the receive loops have ended.
                foreach (Thread th in mRecThreads)
                    th.Join();
            }
            mRecThreadRunning = false;
        }


        private void RunThread(UdpClient client)
        {
            Logger.Write("In run thread on port {0}", Port);
            Boolean keepRunning = true;
            while (keepRunning)
            {
                // Reset on each pass because Receive overwrites it with the sender's address.
                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                // Only the exception types caught below end the loop. Anything else thrown by
                // HandlePacket or by event handlers escapes the thread.
                try
                {
                    byte[] pckt = client.Receive(ref remoteEndPoint);
                    if (pckt != null && pckt.Length > 0)
                    {
                        // Listeners are notified before the subclass handles the data, so handlers
                        // can react to any arrival without seeing its contents.
                        OnReceivedPacket();
                        HandlePacket(remoteEndPoint, pckt);
                    }
                }
                catch (SyncClosedException)
                {
                    Logger.Write("Got SyncClosedException");
                    keepRunning = false;
                }
                catch (System.IO.IOException e)
                {
                    Logger.Write("Got IOException: {0}", e);
                    keepRunning = false;
                }
                catch (SocketException e)
                {
                    Logger.Write("Got SocketException: {0}", e);
                    keepRunning = false;
                }
                catch (ObjectDisposedException)
                {
                    keepRunning = false;
                }
                catch (ConnectionClosedException e)
                {
                    Logger.Write("Got ConnectionClosedException {0}", e);
                    keepRunning = false;
                }
            }

            Logger.Write("Exiting run thread");
        }

        protected int Send(byte[] dgram, IPEndPoint endPoint)
        {
            // Up to five retries, six attempts in all, and only for the two listed socket error
            // codes. Any other socket error is thrown to the caller.
            int tries = 5;
            int result;
            while (true)
            {
                if (endPoint.AddressFamily == AddressFamily.InterNetwork)
                {
                    lock (this.sendLock)
                    {
                        try
                        {
                            result = _udpClient4.Send(dgram, dgram.Length, endPoint);
                            break;
                        }
                        catch (SocketException e)
                        {
                            // The lock is held for one attempt only and released before the next
                            // try, so other senders can interleave between retries.
                            if (tries > 0 && (e.ErrorCode == 10022 || e.ErrorCode == 10004))
                                Logger.Write("Retrying on exception {1} - {0}", e.ErrorCode, e);
                            else
                                throw;
                        }
                    }
                }
                else if (endPoint.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    lock (this.sendLock)
                    {
                        try
                        {
                            result = _udpClient6.Send(dgram, dgram.Length, endPoint);
                            break;
                        }
                        catch (SocketException e)
                        {
                            if (tries > 0 && (e.ErrorCode == 10022 || e.ErrorCode == 10004))
                                Logger.Write("Retrying on exception {1} - {0}", e.ErrorCode, e);
                            else
                                throw;
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException("Need to send to an IP4 or IP6 address");
                }
                tries--;
            }

            return result;
        }

        /// <summary>
        /// Sends over the socket chosen by Connect. Unlike the endpoint overload, it reports
        /// failure by returning 0 instead of throwing, whether Connect was never called, the socket
        /// is disposed, or a socket error is not retryable.
        /// </summary>
        protected int Send(byte[] dgram, int bytes)
        {
            int tries = 5;
            int result;
            while (true)
            {
                lock (this.sendLock)
                {
                    try
                    {
                        if (_currentConnection != null)
                        {
                            result = _currentConnection.Send(dgram, bytes);
                            break;
                        }
                        else 
                        {
                          Logger.Write("RAUdpClient has been disposed.");
                          return 0;
                        }
                    }
                    catch (System.ObjectDisposedException e) 
                    {
                        Logger.Write("Object has been disposed: {0}", e);
                        return 0;
                    }
                    catch (SocketException e)
                    {
                        if (tries > 0 && (e.ErrorCode == 10022 || e.ErrorCode == 10004))
                            Logger.Write("Retrying on exception {1} - {0}", e.ErrorCode, e);
                        else
                        {
                            result = 0;
                            break;
                        }
                    }
                }
                tries--;
            }

            return result;
        }

        protected void Connect(IPEndPoint endPoint)
        {
            if (endPoint.AddressFamily == AddressFamily.InterNetwork)
            {
                _currentConnection = _udpClient4;
            }
            else if (endPoint.AddressFamily == AddressFamily.InterNetworkV6)
            {
                _currentConnection = _udpClient6;
            }
            else
            {
                throw new InvalidOperationException("Need to connect to an IP4 or IP6 address");
            }

            // Locks on the socket object itself rather than on sendLock, so this lock does not
            // exclude concurrent sends.
            lock (_currentConnection)
            {
                // Fixes the socket's default remote host, which Send(byte[], int) relies on
                // because it passes no destination.
                _currentConnection.Connect(endPoint);
            }
        }
        public event ReceivedPacket ReceivedPacket;
        /// <summary>
        /// The handler receives only this connection, not the packet or its sender.
        /// </summary>
        protected virtual void OnReceivedPacket()
        {
            if (this.ReceivedPacket != null)
            {
                this.ReceivedPacket(this);
            }

        }
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The finalizer path releases nothing, because the sockets have their own finalization.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Logger.Write("Disposing {0}", this.GetType());
                if (_udpClient4 != null)
                    _udpClient4.Dispose();
                
                if (_udpClient6 != null)
                    _udpClient6.Dispose();
            }
        }

        ~UdpConnection()
        {
            Dispose(false);
        }

        #endregion
    }
}
