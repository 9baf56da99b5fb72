using System;

namespace SymeZa.AirTunes
{
    /// <summary>
    /// Interface to help synchronous code throw meaningful errors on close
    /// </summary>
    public interface ICloseSignaler
    {
        /// <summary>
        /// true if close() or destroy() call detected
        /// </summary>
        bool ShouldClose
        {
            get;
        }

        /// <summary>
        /// wait for milliseconds, return if close detected
        /// </summary>
        void WaitForTimeout(int milliseconds);

        /// <summary>
        /// wait until async atom is set, return if close detected
        /// </summary>
        void WaitOnAsyncResult(IAsyncResult ar);
    }
}
