/*
 * Forces an immediate restart of the machine. RebootNow enables the shutdown privilege on the
 * current process token, then asks Windows to reboot and force running processes to close. The
 * constants and the packed structure feed those native calls directly, and the class cannot be
 * instantiated.
 */
using System.Runtime.InteropServices;

namespace Connectivity.CommonOsAbstractions;

/*
Before you call the ExitWindowsEx function, call the OpenProcessToken
function to obtain an access token for the current process.
Call the LookupPrivilegeValue function to obtain the LUID for the privilege.
Call the AdjustTokenPrivileges function to enable the privilege.
*/
internal class SystemRebooter
{
    // Article Constants
    internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
    internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
    internal const int TOKEN_QUERY = 0x00000008;
    internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
    // ExitWindowsEx Constants
    internal const int EWX_LOGOFF   = 0; // Logs off the current user.
    internal const int EWX_SHUTDOWN = 1; // Shuts down the system and turns off the power.
    internal const int EWX_REBOOT   = 2; // Shuts down the system and then restarts the system.
    internal const int EWX_FORCE     = 4; // Forces processes to terminate.
    internal const int EWX_POWEROFF = 8; // (Internal to this code) Shuts power off, does not reboot, set reserved field to zero in this object
    internal const int EWX_FORCEIFHUNG = 16; // (Internal to this code) Forces if hung, 17 for logoff, 18 for shutdown, 19 for reboot, do not use

    /// <summary>
    /// Structure used to set privileges
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct TokPriv1Luid
    {
        /// <summary>
        /// The packed layout gives a 16-byte block matching a token-privileges header with exactly
        /// one entry: a count, then the 64-bit LUID at offset 4, then its attribute flags.
        /// </summary>
        public int Count;
        public long Luid;
        public int Attr;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess",
         ExactSpelling = true, SetLastError = false)]
    internal static extern nint GetCurrentProcess();

    [DllImport("Advapi32.dll", EntryPoint = "OpenProcessToken",
         ExactSpelling = true, SetLastError = true)]
    internal static extern bool OpenProcessToken(nint h, int acc,
         ref nint phtok);

    [DllImport("Advapi32.dll", EntryPoint = "LookupPrivilegeValue",
         SetLastError = true)]
    internal static extern bool LookupPrivilegeValue(string? host, string name,
         ref long pluid);

    [DllImport("Advapi32.dll", EntryPoint = "AdjustTokenPrivileges",
         ExactSpelling = true, SetLastError = true)]
    internal static extern bool AdjustTokenPrivileges(nint htok,
         bool disall, ref TokPriv1Luid newst, int len, nint prev,
         nint relen);

    [DllImport("user32.dll", EntryPoint = "ExitWindowsEx",
         ExactSpelling = true, SetLastError = true)]
    internal static extern bool ExitWindowsEx(int flg, int rea);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle",
         ExactSpelling = true, SetLastError = true)]
    private static extern bool CloseHandle(nint h);

    /// <summary>
    /// Private constructor, so only the static RebootNow is used.
    /// </summary>
    private SystemRebooter() { }

    public static void RebootNow()
    {
        // 2 | 4 = 6: reboot, and force processes to terminate.
        var reboot = EWX_REBOOT | EWX_FORCE;
        var hproc = GetCurrentProcess();
        var htok = System.IntPtr.Zero;
        // Requests 0x20 | 0x08 = 0x28, enough to enable a privilege and query the token; the
        // handle lands in htok.
        OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES
            | TOKEN_QUERY, ref htok);
        var tp = new TokPriv1Luid();
        tp.Count = 1;
        tp.Luid = 0;
        tp.Attr = SE_PRIVILEGE_ENABLED;
        // Fills the LUID field in place by reference, so the structure is complete before the
        // adjust call.
        LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
        // A length of 0 with two zero pointers asks for no copy of the previous privilege state.
        AdjustTokenPrivileges(htok, false, ref tp, 0,
            System.IntPtr.Zero, System.IntPtr.Zero);
        // A reason of 0 supplies no shutdown reason. The call returns once the request is
        // accepted, and the reboot happens afterwards.
        ExitWindowsEx(reboot, 0);
        CloseHandle(htok);
    }
}
