using System;
using System.Runtime.InteropServices;


namespace SymeZa.AirfoilSpeakers
{
    class ScaleFactor
    {
        public enum DeviceCap
        {
            LOGPIXELSX = 88,
            LOGPIXELSY = 90
        }

        [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetDeviceCaps(IntPtr hDC, int nIndex);



        /// <summary>
        /// Returns the system horizontal DPI relative to 96, for example 144 / 96 = 1.5.
        /// </summary>
        public static double GetScaleFactor()
        {
            // Without gdi32 (off Windows) the display counts as the standard DPI.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return 1;
            int nSysDPI = GetDeviceCaps(System.Drawing.Graphics.FromHwnd(IntPtr.Zero).GetHdc(), (int)DeviceCap.LOGPIXELSX);
            const double cnStandardDPI = 96d; // the DPI where no scaling is required

            double nDPIScale = nSysDPI / cnStandardDPI;

            return nDPIScale;
        }
    }
}
