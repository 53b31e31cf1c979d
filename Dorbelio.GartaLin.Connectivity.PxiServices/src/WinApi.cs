/*
 * Dynamic loading of the vendor PXISA driver libraries named in the services tree.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorbelio.GartaLin.Connectivity
{
    public static class WinApi
    {
        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        public static extern IntPtr LoadLibrary(string lpLibFileName);

        [DllImport("kernel32")]
        public static extern bool FreeLibrary(IntPtr hLibModule);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
    }
}
