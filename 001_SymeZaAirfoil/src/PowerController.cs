/*
 * Shuts down, restarts or logs off Windows on the caller's behalf. DoExitWin first turns on the
 * shutdown privilege in the current process token and then calls ExitWindowsEx with the caller's
 * EWX_ flags. TokPriv1Luid is the one-entry privilege record that AdjustTokenPrivileges reads, and
 * the constants supply the access rights, privilege attribute and exit flags for those calls.
 */
using System;
using System.Runtime.InteropServices;

namespace SymeZa.Airfoil
{
    class PowerController
    {
        /// <summary>
        /// Pack = 1 gives a 16-byte layout (4-byte count, 8-byte LUID, 4-byte attributes) with no
        /// padding, which matches a token-privileges block holding exactly one privilege.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid 
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const int TOKEN_QUERY = 0x00000008;
        internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        internal const int EWX_LOGOFF = 0x00000000;
        internal const int EWX_SHUTDOWN = 0x00000001;
        internal const int EWX_REBOOT = 0x00000002;
        internal const int EWX_FORCE = 0x00000004;
        internal const int EWX_POWEROFF = 0x00000008;
        internal const int EWX_FORCEIFHUNG = 0x00000010;
        

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);
        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);
        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool ExitWindowsEx(int flg, int rea);

        /// <summary>
        /// Callers may combine flags; for example EWX_SHUTDOWN | EWX_FORCE passes 1 | 4 = 5. The
        /// shutdown privilege must be enabled in the token before ExitWindowsEx, so these steps run
        /// in order.
        /// </summary>
        internal static void DoExitWin(int flg)
        {
            bool ok;
            TokPriv1Luid tp;
            IntPtr hproc = GetCurrentProcess();
            IntPtr htok = IntPtr.Zero;
            ok = OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
            // Count = 1 tells AdjustTokenPrivileges to read one entry, and Attr marks that entry
            // as enabled rather than removed.
            tp.Count = 1;
            tp.Luid = 0;
            tp.Attr = SE_PRIVILEGE_ENABLED;
            // Writes the privilege's LUID straight into tp.Luid, so the struct is complete before
            // the adjust call.
            ok = LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
            ok = AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            // The reason code is 0, so no planned-shutdown reason is recorded.
            ok = ExitWindowsEx(flg, 0);
        }
        
    }
}
