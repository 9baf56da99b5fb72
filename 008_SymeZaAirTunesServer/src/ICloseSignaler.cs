/*
 * Contract for waits that a close request can cut short.
 */
using System;

namespace SymeZa.AirTunes.Server {
    public interface ICloseSignaler {
        bool ShouldClose { get; }
        void WaitForTimeout (int milliseconds);
        void WaitOnAsyncResult (IAsyncResult ar);
    }
}
