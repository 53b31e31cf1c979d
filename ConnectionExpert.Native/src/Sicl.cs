/*
 * P/Invoke declarations of the SICL I/O library (i* functions), of its ONC RPC helpers (SiclRpc:
 * portmapper look-ups used to probe VXI-11 servers) and of its certificate trust check (SicWrapper).
 * Sessions are integer ids; 0 means the open failed and igeterrno tells why. iread and igeterrstr
 * are managed wrappers that turn the native buffers into strings.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ConnectionExpert.Native
{
    public static class Sicl
    {
        private const string Dll = "sicl32.dll";

        /// <summary>SICL struct vxiinfo: the resource-manager data of one VXI device.</summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct VxiInfo
        {
            public int laddr;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string name;
            public int manuf_id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string manuf_name;
            public int model;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string model_name;
            public int devclass;
            public int selftest;
            public int cage_num;
            public int slot;
            public int protocol;
            public int x_protocol;
            public int servant_area;
            public int addrspace;
            public int memstart;
            public int memsize;
            public int memtype;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public int[] int_handler;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public int[] interrupter;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public int[] fill;
        }

        [DllImport(Dll)] public static extern int iopen(string addr);
        [DllImport(Dll)] public static extern int iclose(int id);
        [DllImport(Dll)] public static extern int itimeout(int id, int tval);
        [DllImport(Dll)] public static extern int ilock(int id);
        [DllImport(Dll)] public static extern int iunlock(int id);
        [DllImport(Dll)] public static extern int iwrite(int id, byte[] buf, int datalen, int endi, ref int actualcnt);
        [DllImport(Dll, EntryPoint = "iread")] private static extern int ireadNative(int id, byte[] buf, int bufsize, ref int reason, ref int actualcnt);
        [DllImport(Dll)] public static extern int icmd(int id, int docmd, byte[] data);
        [DllImport(Dll)] public static extern int icmd(int id, int docmd, int[] data);
        [DllImport(Dll)] public static extern int igeterrno();
        [DllImport(Dll, EntryPoint = "igeterrstr")] private static extern IntPtr igeterrstrNative(int errcode);
        [DllImport(Dll)] public static extern int igetintftype(int id, ref int pdata);
        [DllImport(Dll)] public static extern int igetsesstype(int id, ref int pdata);
        [DllImport(Dll)] public static extern int igpibbusstatus(int id, int request, ref int result);
        [DllImport(Dll)] public static extern int igpibatnctl(int id, int atnval);
        [DllImport(Dll)] public static extern int igpibsendcmd(int id, byte[] buf, int length);
        [DllImport(Dll)] public static extern int ivxirminfo(int id, int laddr, ref VxiInfo info);
        [DllImport(Dll)] public static extern int ivxiwaitnormop(int id);
        [DllImport(Dll)] public static extern int sicl_read_hw_info();

        /// <summary>Reads up to maxCount bytes; reason receives the termination reason (I_TERM_*).</summary>
        public static int iread(int id, ref string asciiResults, int maxCount, ref int reason)
        {
            var buffer = new byte[Math.Max(maxCount, 0)];
            int actual = 0;
            int rc = ireadNative(id, buffer, buffer.Length, ref reason, ref actual);
            asciiResults = Encoding.UTF8.GetString(buffer, 0, Math.Max(0, Math.Min(actual, buffer.Length)));
            return rc;
        }

        /// <summary>The text of a SICL error code.</summary>
        public static string igeterrstr(int errcode)
        {
            IntPtr text = igeterrstrNative(errcode);
            return text == IntPtr.Zero ? string.Empty : Marshal.PtrToStringAnsi(text);
        }
    }

    /// <summary>The ONC RPC portmapper calls of the SICL library. Its connect settings are global, so callers lock msSiclRpcLock.</summary>
    public static class SiclRpc
    {
        private const string Dll = "sicl32.dll";

        public const uint IPPROTO_TCP = 6;
        public const uint IPPROTO_UDP = 17;

        public static readonly object msSiclRpcLock = new object();

        /// <summary>struct sockaddr_in; sin_addr in network byte order.</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct Sockaddr_in
        {
            public short sin_family;
            public ushort sin_port;
            public uint sin_addr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public char[] sin_zero;
        }

        [DllImport(Dll)] public static extern void SetConnectProtocol(int protocol);
        [DllImport(Dll)] public static extern void SetConnectTimeout(int timeoutMilliSecs);
        /// <summary>Asks the portmapper at address for the port of program/version/protocol; 0 when it is not registered or unreachable.</summary>
        [DllImport(Dll)] public static extern ushort PmapGetPort(ref Sockaddr_in address, uint program, uint version, uint protocol);
    }

    /// <summary>Secure instrument connection helpers of the SICL library.</summary>
    public static class SicWrapper
    {
        /// <summary>0 when the certificate fingerprint (SHA-256, colon separated hex) is in the trusted store.</summary>
        [DllImport("sicl32.dll")] public static extern int CheckFingerprint(string fingerprint);
    }
}
