/*
 * Declares a P/Invoke binding to user32 GetDesktopWindow, which returns the desktop window's
 * handle.
 */
using System;
using System.Runtime.InteropServices;

namespace SymeZa.AirfoilSpeakers {
    static class NativeMethods {
        [DllImport("user32.dll")]
        internal static extern IntPtr GetDesktopWindow();
    }
}
