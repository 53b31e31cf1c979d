/*
 * Inspects the visa32.dll in the 32-bit Windows system directory and reports on it through three
 * static properties. Each property rebuilds the path through Get32BitSystemDirectory and rereads
 * the file's version resource. It then checks the company name for either of two vendor names,
 * ignoring case. Status sorts the file into missing, from one of those vendors, or from another
 * company. The other two properties give a display name and, for other companies only, the product
 * version. A missing file, or an exception while reading version data, yields the default value
 * rather than an error.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ConnectionExpert.Server.Components.VisaConflict
{
    public class Dorbelio32BitVisa
    {
        /// <summary>
        /// Missing means there is no readable visa32.dll. Primary means its company name contains
        /// one of the two vendor names. Secondary means any other company.
        /// </summary>
        public enum VisaStatus
        {
            Missing,
            Primary,
            Secondary
        }

        /// <summary>
        /// Windows API that returns the 32-bit system directory used by WOW64; it is called only
        /// when this process runs as 64-bit.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern int GetSystemWow64Directory([MarshalAs(UnmanagedType.LPStr), In, Out] StringBuilder lpBuffer,
            [MarshalAs(UnmanagedType.U4)] uint size);

        /// <summary>
        /// Returns the DLL's product version only when its company is neither of the two vendor
        /// names. It returns an empty string when the file is absent, belongs to those vendors or
        /// cannot be read.
        /// </summary>
        public static string NIVisaProductVersion
        {
            get
            {
                var version = string.Empty;

                var searchPath = System.IO.Path.Combine(Get32BitSystemDirectory(), "visa32.dll");
                var thefile = new FileInfo(searchPath);
                if (thefile.Exists)
                {
                    try
                    {
                        var fileVersion = FileVersionInfo.GetVersionInfo(searchPath);
                        var companyName = (fileVersion.CompanyName ?? string.Empty).ToUpper();
                        if (companyName.IndexOf("KEYSIGHT") < 0 &&
                            companyName.IndexOf("AGILENT") < 0)
                        {
                            version = fileVersion.ProductVersion;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return version;
            }
        }

        /// <summary>
        /// A vendor-matched DLL gets a fixed label. Any other DLL gets its raw company name, which
        /// may be empty.
        /// </summary>
        public static string FriendlyName
        {
            get
            {
                var fileStatusName = string.Empty;

                var searchPath = Path.Combine(Get32BitSystemDirectory(), "visa32.dll");
                var thefile = new FileInfo(searchPath);
                if (thefile.Exists)
                {
                    try
                    {
                        var fileVersion = FileVersionInfo.GetVersionInfo(searchPath);
                        var companyName = (fileVersion.CompanyName ?? string.Empty).ToUpper();
                        if (companyName.IndexOf("KEYSIGHT") >= 0 ||
                            companyName.IndexOf("AGILENT") >= 0)
                        {
                            fileStatusName = "Keysight VISA";
                        }
                        else
                        {
                            fileStatusName = fileVersion.CompanyName ?? string.Empty;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return fileStatusName;
            }
        }

        public static VisaStatus Status
        {
            get
            {
                // Missing stays in place when the file is absent, or when reading its version info
                // throws, because the catch is empty.
                VisaStatus visaStatus = VisaStatus.Missing;

                // Search for explicit Agilent VISA install at system32 directory
                var searchPath = System.IO.Path.Combine(Get32BitSystemDirectory(), "visa32.dll");
                var thefile = new FileInfo(searchPath);
                if (thefile.Exists)
                {
                    try
                    {
                        // File exists so I need to determine if VISA file is Agilent or some other company
                        var agilentCompanyInfo = (FileVersionInfo.GetVersionInfo(searchPath).CompanyName ?? string.Empty).ToLower();
                        if (agilentCompanyInfo.IndexOf("agilent") >= 0 ||
                            agilentCompanyInfo.IndexOf("keysight") >= 0)
                        {
                            // Visa file exists and "claims" to be Agilent.  
                            visaStatus = VisaStatus.Primary;
                        }
                        else
                        {
                            // Visa file exists and does NOT "claim" to be Agilent.  
                            visaStatus = VisaStatus.Secondary;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return visaStatus;
            }
        }

        /// <summary>
        /// In a 64-bit process (pointer size 8), Environment.SystemDirectory would give the 64-bit
        /// system directory, so the WOW64 directory is requested from Windows instead. A 32-bit
        /// process uses Environment.SystemDirectory as it is.
        /// </summary>
        private static string Get32BitSystemDirectory()
        {
            var systemDirectory = Environment.SystemDirectory;

            if (IntPtr.Size == 8)
            {
                //executable is 64 bit 
                StringBuilder path = new StringBuilder(1024);
                // Fills the 1024-character buffer with the directory path, which is then read back
                // as a string.
                GetSystemWow64Directory(path, 1024);
                systemDirectory = path.ToString();
            }

            return systemDirectory;
        }
    }
}
