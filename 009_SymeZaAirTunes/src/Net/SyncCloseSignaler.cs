using System;
using System.Threading;

namespace SymeZa.AirTunes.Net
{
    /// <summary>
    /// Provides a wrapper around a synchronous method for cancelling.
    /// </summary>
    /// <design>
	/// This class is somewhat superfluous for asynchronous connections which can just Close()
	/// a connection to signal. Synchronous connections will block on a Read() if there
	/// is no data available. Close() would signal a breakout, but stream.Read() returns
	/// 0 instead of throwing an exception. So, we need a way to signal the "connection" that
	/// it shouldn't do anything useful anymore.
    /// </design>
    public class SyncCloseSignaler : ICloseSignaler, IDisposable
    {
        /// <summary>
        /// Manual reset, so once set, every current and later wait sees the close until Reset is
        /// called.
        /// </summary>
        EventWaitHandle mStoppingEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        bool mShouldClose = false;

        /// <summary>
        /// notify us when we're stopping
        /// </summary>
        public event EventHandler WasSignalled;

        /// <summary>
        /// One instance shared by every caller of SharedSignaler. Signalling or resetting it
        /// affects all of them, while NewSignaler gives an independent one.
        /// </summary>
        private static SyncCloseSignaler mSharedSignaler = new SyncCloseSignaler();


        /// <summary>
        /// Creates a new SyncCloseSignaler
        /// </summary>
        private SyncCloseSignaler() { }

        
        /// <summary>
        /// returns the shared instance of the signaler
        /// </summary>
        public static SyncCloseSignaler SharedSignaler { get { return mSharedSignaler; } }

        /// <summary>
        /// returns a new instance of a synccloseslignaler
        /// </summary>
        /// <returns></returns>
        public static SyncCloseSignaler NewSignaler()
        {
            return new SyncCloseSignaler();
        }
        
        /// <summary>
        /// Blocks until either the passed IAsyncResult or all of the passed Udp clients are ready
        /// If a signal to close occurs, we'll raise an exception.
        /// </summary>
        /// <param name="ar">Async result to wait for</param>
        /// <param name="more">More async results to wait for</param>
        /// <returns>Index of waithandle signalled, in order ar, more[0], more[1], ...</returns>
        public int WaitOnAsyncResult(IAsyncResult ar, params IAsyncResult[] more)
        {
            // Handle layout: index 0 is the stop event, 1 is ar, and 2 onward are more[0], more[1]
            // and so on. WaitAny accepts at most 64 handles, so more may hold at most 62 entries.
            WaitHandle[] handles = new WaitHandle[2 + more.Length];
            handles[0] = mStoppingEvent;
            handles[1] = ar.AsyncWaitHandle;

            for (int i=0; i<more.Length; i++) handles[2+i] = more[i].AsyncWaitHandle;

            // When several handles are set, WaitAny returns the lowest index, so a pending close
            // wins over completed results.
            int signaled = WaitHandle.WaitAny(handles);
            if (signaled == 0) 
                throw new SyncClosedException();
            // Shifts down by one so ar maps to 0 and more[0] to 1, matching the documented return
            // order.
            return signaled - 1;
        }

        
        /// <summary>
        /// Blocks until passed async result is ready.
        /// If a signal to close occurs, we'll raise an exception.
        /// </summary>
        /// <param name="ar">Async result to wait for</param>
        public void WaitOnAsyncResult(IAsyncResult ar)
        {
            WaitOnAsyncResult(ar, new IAsyncResult[]{});
        }
        
        /// <summary>
        /// Blocks until a timeout event occurs, or a signal to close occurs.
        /// If a signal to close occurs, we'll raise an exception.
        /// </summary>
        /// <param name="milliseconds">How many milliseconds to wait for.</param>
        public void WaitForTimeout (int milliseconds)
        {
            // Returns WaitHandle.WaitTimeout when the time runs out without a close.
            // Timeout.Infinite waits until a close is signalled.
            if (WaitHandle.WaitAny(new WaitHandle[]{mStoppingEvent}, milliseconds, true) == 0) 
                throw new SyncClosedException();
        }

        /// <summary>
        /// Signal our close. Will cause any blocking waitcall to throw.
        /// </summary>
        public void SignalClose ()
        {
            Logger.Write("SyncCloseSignaler sending SignalClose()");
            // The flag is set before the event so a waiter woken by the event already sees
            // ShouldClose as true.
            mShouldClose = true;
            mStoppingEvent.Set();
            // Handlers run synchronously on the thread that called SignalClose.
            if (WasSignalled != null) WasSignalled(this, null);
        }

        /// <summary>
        /// Reset our signaler, so we can block on it again.
        /// </summary>
        public void Reset () 
        {
            mShouldClose = false;
            // Must come before any new blocking waits. Otherwise they throw at once on the
            // still-set event.
            mStoppingEvent.Reset();
        }
        /// <summary>
        /// Whether or not anything should close because of us being signalled
        /// </summary>
        public bool ShouldClose { get { return mShouldClose; } }

        /// <summary>
        /// Lame EndInvoke implementation.
        /// </summary>
        /// <param name="ar"></param>
        public static void NothingAsyncCb(IAsyncResult ar)
        {
        }
        #region IDisposable Members

        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose implementation
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path skips the event handle because it may already have been
            // finalized.
            if ( disposing )
            {
                // get rid of managed resources
                mStoppingEvent.Dispose();
            }
        }

        /// <summary>
        /// destructor
        /// </summary>
        ~SyncCloseSignaler()
        {
            Dispose(false);
        }

        #endregion
    }
}
