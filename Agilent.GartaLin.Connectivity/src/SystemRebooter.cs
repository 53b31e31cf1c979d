/*
 * Enables the shutdown privilege on the current process token and then forces an immediate restart
 * of Windows through Win32 calls. RebootNow opens the process token, looks up the local identifier
 * of the shutdown privilege, enables it on the token and only then calls ExitWindowsEx, because
 * the restart request needs that privilege enabled. The struct and constants mirror the native
 * layouts and flag values those calls expect.
 */
using System;
using System.Runtime.InteropServices;

namespace Agilent.GartaLin.Connectivity
{
	public class SystemRebooter
	{
		internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
		internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
		internal const int TOKEN_QUERY = 0x00000008;
		internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
		internal const int EWX_LOGOFF = 0;
		internal const int EWX_SHUTDOWN = 0x00000001;
		internal const int EWX_REBOOT = 0x00000002;
		internal const int EWX_FORCE = 0x00000004;
		internal const int EWX_POWEROFF = 0x00000008;
		internal const int EWX_FORCEIFHUNG = 0x00000010;

		private SystemRebooter()
		{
		}

		/// <summary>
		/// Reboot the calling system immediately.  Does not wait for applications
		/// to shut down.
		/// </summary>
		public static void RebootNow()
		{
			// EWX_FORCE closes other applications without waiting for them, so the combined value
			// is 0x2 | 0x4 = 6.
			int MyFlagValue = EWX_REBOOT | EWX_FORCE;
			TokPriv1Luid tp;
			IntPtr hproc = GetCurrentProcess();
			IntPtr htok = IntPtr.Zero;
			OpenProcessToken (hproc, TOKEN_ADJUST_PRIVILEGES|TOKEN_QUERY, ref htok);
			// One privilege entry, marked enabled, whose identifier is filled in by the lookup
			// below.
			tp.Count = 1;
			tp.Luid = 0;
			tp.Attr = SE_PRIVILEGE_ENABLED;
			LookupPrivilegeValue (null, SE_SHUTDOWN_NAME, ref tp.Luid);
			AdjustTokenPrivileges (htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
			ExitWindowsEx (MyFlagValue, 0);
		}

		/// <summary>
		/// Pack = 1 lays Count, Luid and Attr out back to back with no padding, as one count
		/// followed by a single privilege entry.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct TokPriv1Luid
		{
			public int  Count;
			public long Luid;
			public int  Attr;
		}

		[DllImport("kernel32.dll", ExactSpelling = true)]
		internal static extern IntPtr GetCurrentProcess();

		[DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
		internal static extern bool OpenProcessToken(IntPtr h,int acc, ref IntPtr phtok);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool LookupPrivilegeValue(string host, string name,ref long pluid);

		[DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
		internal static extern bool AdjustTokenPrivileges(IntPtr htok,bool disall,ref TokPriv1Luid newst,int len,IntPtr prev, IntPtr relen);

		[DllImport("user32.dll", ExactSpelling = true, SetLastError=true)]
		internal static extern bool ExitWindowsEx(int flg,int rea);
	}
}
