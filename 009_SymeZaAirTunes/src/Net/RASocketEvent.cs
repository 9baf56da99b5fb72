/*
 * Wraps a native Winsock event object for waiting on socket activity. The constructor that takes
 * an RAUdpClient ties the event to that client's socket so that arriving data signals it. WaitAny
 * then blocks until one of several such events is signaled or a timeout passes. Set and Reset
 * switch the event state by hand.
 */
#region Using Directives

using System;
using System.Net.Sockets;

#endregion

namespace SymeZa.AirTunes.Net {
    internal class RASocketEvent : IDisposable {
        //  Fields
        private IntPtr eventHandle;
        /// <summary>
        /// Checked by Set and Reset, but never set to true in the code shown.
        /// </summary>
        private bool isDisposed;

        //  Public
        public RASocketEvent() {
            isDisposed = false;

            // A zero handle means creation failed, so the Winsock error code is turned into a
            // SocketException.
            eventHandle = WS2_32.WSACreateEvent();
            if (eventHandle == IntPtr.Zero) {
                throw new SocketException(WS2_32.WSAGetLastError());
            }
        }

        /// <summary>
        /// Runs the parameterless constructor first so eventHandle exists before it is tied to the
        /// socket; per Winsock, WSAEventSelect also puts the socket into non-blocking mode.
        /// </summary>
        internal RASocketEvent(RAUdpClient udpClient)
            : this() {
            //  associate an event object with 
            //  a set of FD_* network events
            int returnValue = WS2_32.WSAEventSelect(
                udpClient.UnsafeHandle,
                eventHandle,
                WS2_32.FDNetworkEvents.FD_READ
                );
            if (returnValue != 0) {
                throw new SocketException(WS2_32.WSAGetLastError());
            }
        }

        public void Set() {
            if (isDisposed) {
                throw new ObjectDisposedException("SocketEvent");
            }

            if (!WS2_32.WSASetEvent(eventHandle)) {
                throw new SocketException(WS2_32.WSAGetLastError());
            }
        }

        public void Reset() {
            if (isDisposed) {
                throw new ObjectDisposedException("SocketEvent");
            }

            if (!WS2_32.WSAResetEvent(eventHandle)) {
                throw new SocketException(WS2_32.WSAGetLastError());
            }
        }

        /// <summary>
        /// Returns the index of the signaled event or the WSA_WAIT_TIMEOUT value, and throws on any
        /// other result; for example, with three events where the second fires, the result is 1.
        /// </summary>
        public static int WaitAny(RASocketEvent[] waitHandles, int millisecondsTimeout) {
            if (waitHandles == null) {
                throw new ArgumentNullException("waitHandles");
            }

            IntPtr[] eventHandleArray = new IntPtr[waitHandles.Length];

            for (Int32 index = 0; index < waitHandles.Length; index++) {
                if (waitHandles[index] == null) {
                    throw new ArgumentNullException(String.Format("waitHandles[{0}]", index));
                }
                eventHandleArray[index] = waitHandles[index].eventHandle;
            }

            // fWaitAll false returns as soon as any one event is signaled, and the final false
            // makes the wait non-alertable.
            int returned = WS2_32.WSAWaitForMultipleEvents(
              (uint)eventHandleArray.Length,
              eventHandleArray,
              false,
              (uint)millisecondsTimeout,
              false
            );

            Logger.Write("Wait event response {0}.", returned);
            if (returned == (int)WS2_32.Constants.WSA_WAIT_TIMEOUT) {
                return (int)WS2_32.Constants.WSA_WAIT_TIMEOUT;
            }

            // The Winsock result is WSA_WAIT_EVENT_0 plus the index, and that base is zero, so
            // only values from 0 to Length - 1 are passed back as indexes.
            if ((returned >= 0) && (returned <= eventHandleArray.Length - 1)) {
                return returned;
            }

            throw new SocketException();
        }

        //  IDisposable
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //  Protected
        protected virtual void Dispose(bool disposing) {
            // Closes the native event on both the explicit and the finalizer path.
            WS2_32.WSACloseEvent(eventHandle);
        }

        ~RASocketEvent() {
            Dispose(false);
        }
    }
}
