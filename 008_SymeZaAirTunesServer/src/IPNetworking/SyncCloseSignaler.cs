using System;
using System.Linq;
using System.Threading;

namespace SymeZa.AirTunes.Server.IPNetworking {
    //This class is used when async reads need to be canceled, this means that if someone points quicktime at us to play music
    //and then hits stop, we know about it and we can signal and safely blow away anything that is blocking and wait.
    internal class SyncCloseSignaler: ICloseSignaler, IDisposable {
        /// <summary>
        /// ManualReset: once set, it stays signaled until Reset, so every blocked wait is released
        /// together.
        /// </summary>
        EventWaitHandle mStoppingEvent = new EventWaitHandle (false, EventResetMode.ManualReset);
        bool mShouldClose = false;
        
        //Call with a CB from an async function so we can stop waiting when it is signaled
        public void WaitOnAsyncResult (IAsyncResult ar) {
            WaitHandle[] handles = new WaitHandle[] { mStoppingEvent, ar.AsyncWaitHandle };
            // Index 0 is the stopping event. WaitAny returns the lowest signaled index, so close
            // wins when both are signaled.
            int signalCausedStop = WaitHandle.WaitAny (handles);
            if (signalCausedStop == 0)
                throw new SyncClosedException();
            
        }
        
        public void WaitForTimeout (int milliseconds) {
            WaitHandle[] handles = new WaitHandle[] { mStoppingEvent };
            // A timeout returns WaitTimeout rather than 0 and so returns normally; only a close
            // signal throws.
            int signalCausedStop = WaitHandle.WaitAny (handles, milliseconds, true);
            if (signalCausedStop == 0)
                throw new SyncClosedException();
        }
        
        public void SignalClose () {
            // The flag is set before the event, so a woken waiter already sees ShouldClose as
            // true.
            mShouldClose = true;
            mStoppingEvent.Set();
        }
        public void Reset () {
            mShouldClose = false;
            // After Reset, waits block again and any earlier close is forgotten.
            mStoppingEvent.Reset();
        }
        public bool ShouldClose {
            get { return mShouldClose; }
        }
        /// <summary>
        /// Completion is detected through AsyncWaitHandle, so the callback has nothing to do.
        /// </summary>
        public static void NothingAsyncCb (IAsyncResult ar) {
        }
        
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the event only when called from Dispose, not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing)
                ((IDisposable) mStoppingEvent).Dispose();
        }
        ~SyncCloseSignaler () {
            Dispose (false);
        }
        #endregion

    }
}
