/*
 * Wraps the Win32 calls used to log off, shut down, reboot or power off the machine. DoExitWin
 * opens the current process token and looks up the shutdown privilege's LUID. It then enables that
 * privilege on the token and finally calls ExitWindowsEx with the caller's flags. The enabling
 * step has to come first, because a process without the shutdown privilege enabled cannot shut
 * down or reboot the system through ExitWindowsEx.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SymeZa.Airfoil
{
    class PowerController
    {
        /// <summary>
        /// Matches the layout of TOKEN_PRIVILEGES with a single LUID_AND_ATTRIBUTES entry: the
        /// count, the 64-bit LUID, then the attribute flags. Pack = 1 keeps padding out from
        /// between them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid {
            public int Count;
            public long Luid;
            public int Attr;
        }

        internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const int TOKEN_QUERY = 0x00000008;
        internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        /// <summary>
        /// ExitWindowsEx flags, combined with OR. For example, EWX_REBOOT | EWX_FORCE is 6.
        /// </summary>
        internal const int EWX_LOGOFF = 0x00000000;
        internal const int EWX_SHUTDOWN = 0x00000001;
        internal const int EWX_REBOOT = 0x00000002;
        internal const int EWX_FORCE = 0x00000004;
        internal const int EWX_POWEROFF = 0x00000008;
        internal const int EWX_FORCEIFHUNG = 0x00000010;

        [DllImport ("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess ();
        [DllImport ("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken (IntPtr h, int acc, ref IntPtr phtok);
        [DllImport ("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue (string host, string name, ref long pluid);
        [DllImport ("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges (IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);
        [DllImport ("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool ExitWindowsEx (int flg, int rea);

        /// <summary>
        /// flg takes the EWX_ values above. The method runs the steps in order: token, privilege
        /// lookup, enable, then exit.
        /// </summary>
        internal static void DoExitWin (int flg)
        {
            var hproc = GetCurrentProcess ();
            var tkp = new TokPriv1Luid();
            var htok = IntPtr.Zero;
            OpenProcessToken (hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
            tkp.Count = 1;
            // Cleared before the lookup, which writes the shutdown privilege's LUID into this
            // field by reference.
            tkp.Luid = 0;
            tkp.Attr = SE_PRIVILEGE_ENABLED;
            LookupPrivilegeValue (null, SE_SHUTDOWN_NAME, ref tkp.Luid);
            // A zero buffer length and null pointers mean the previous privilege state is not
            // returned.
            AdjustTokenPrivileges (htok, false, ref tkp, 0, IntPtr.Zero, IntPtr.Zero);
            ExitWindowsEx (flg, 0);
        }
    }    
}
