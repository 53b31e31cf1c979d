/*
 * Reports the host operating system family and processor architecture by mapping the runtime's
 * PlatformID and Architecture values onto the framework's own enums, and defines a small immutable
 * pair type. Both lookups are stateless and can be called in any order.
 */
using System;
using System.Runtime.InteropServices;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>A pair of values (answered by GetOsInformation).</summary>
    public class Set<T1, T2>
    {
        public Set(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; }

        public T2 Item2 { get; }
    }

    /// <summary>The operating system family the server runs on.</summary>
    public enum OsPlatform
    {
        Unknown,
        Windows,
        Unix,
        MacOSX,
    }

    /// <summary>The processor architecture of the operating system.</summary>
    public enum Architect
    {
        X86,
        X64,
        Arm,
        Arm64,
    }

    public static class OsInformation
    {
        public static OsPlatform GetOsPlatform()
        {
            // Every Windows id the runtime can report, including the old Win32S and WinCE ids,
            // maps to Windows; any id not listed gives Unknown.
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32Windows:
                case PlatformID.Win32S:
                case PlatformID.WinCE:
                    return OsPlatform.Windows;
                case PlatformID.Unix:
                    return OsPlatform.Unix;
                case PlatformID.MacOSX:
                    return OsPlatform.MacOSX;
                default:
                    return OsPlatform.Unknown;
            }
        }

        public static Architect GetOsArchitecture()
        {
            switch (RuntimeInformation.OSArchitecture)
            {
                case Architecture.X64:
                    return Architect.X64;
                case Architecture.Arm:
                    return Architect.Arm;
                case Architecture.Arm64:
                    return Architect.Arm64;
                // Any architecture not matched above, X86 itself and every other unlisted value,
                // maps to X86.
                default:
                    return Architect.X86;
            }
        }
    }
}
