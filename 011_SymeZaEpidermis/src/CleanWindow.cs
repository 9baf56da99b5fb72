using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SymeZa.Epidermis
{
    /// <summary>
    /// A dialog window without the icon and the minimize and maximize buttons in its title bar.
    /// </summary>
    public class CleanWindow : Window
    {
        const int GWL_STYLE = -16;
        const int GWL_EXSTYLE = -20;
        const int WS_MAXIMIZEBOX = 0x10000;
        const int WS_MINIMIZEBOX = 0x20000;
        const int WS_EX_DLGMODALFRAME = 0x1;
        const int WM_SETICON = 0x80;
        const uint SWP_FRAMECHANGED_ONLY = 0x1 | 0x2 | 0x4 | 0x20; // no size, move or z-order change

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~(WS_MAXIMIZEBOX | WS_MINIMIZEBOX));
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_DLGMODALFRAME);
            // The small and the big icon are both removed, or the title bar keeps showing one.
            SendMessage(hwnd, WM_SETICON, new IntPtr(0), IntPtr.Zero);
            SendMessage(hwnd, WM_SETICON, new IntPtr(1), IntPtr.Zero);
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_FRAMECHANGED_ONLY);
        }

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);
    }
}
