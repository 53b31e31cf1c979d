/*
 * Runs the config-updater executable against a real DeviceIO.config at a fixed path and checks its
 * exit codes and the file it leaves behind. Each test first calls Swap to put a known config in
 * place and keep whatever was there, then calls Restore in finally to write that content back, or
 * to delete the file if there was none. This keeps the tests in the Server collection from seeing
 * one another's file.
 */
using System.IO;
using System.Xml.Linq;
using Tests.Shared;
using Xunit;

namespace Components.Tests
{
    // DorbelioUpdateDeviceIoConfig run as the installer runs it: "1 <visaName> <attr> <value>" sets, "2 <visaName> <attr>" reads a flag
    // (exit 3 true, 2 false), 1 on failure. The file is where ConnectionExpert.Server.Components.DeviceIoConfig looks for it (CommonApplicationData is /usr/share under Mono).
    [Collection("Server")]
    public class UpdateDeviceIoConfigTests
    {
        internal const string ConfigDir = "/usr/share/Keysight/Keysight IO Libraries/DeviceIO";
        /// <summary>
        /// Also used by VersionUpdaterTests, which swaps this same file through Swap and Restore.
        /// </summary>
        internal static readonly string ConfigFile = Path.Combine(ConfigDir, "DeviceIO.config");

        /// <summary>
        /// Returns the process exit code and hands back the captured console output through the out
        /// parameter.
        /// </summary>
        private static int Run(out string output, params string[] args)
        {
            return ProgramRunner.Run(ProgramRunner.Exe("DorbelioUpdateDeviceIoConfig", "DorbelioUpdateDeviceIoConfig.exe"), null, out output, args);
        }

        /// <summary>
        /// Creates the directory first so the write can succeed on a machine that has none. Null
        /// content deletes the file instead of writing it. Returns the earlier text, or null when
        /// no file existed, for Restore to use.
        /// </summary>
        internal static string Swap(string content)
        {
            Directory.CreateDirectory(ConfigDir);
            var old = File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : null;
            if (content == null) File.Delete(ConfigFile); else File.WriteAllText(ConfigFile, content);
            return old;
        }

        internal static void Restore(string old)
        {
            if (old == null) File.Delete(ConfigFile); else File.WriteAllText(ConfigFile, old);
        }

        /// <summary>
        /// TCPIP0 and GPIB0 each name one interface in a different section. Label holds a value
        /// that is not a flag, which the failure test relies on.
        /// </summary>
        private const string Config =
            "<DeviceIO><VXI-11Interfaces><Interface name=\"inst0\" visaname=\"TCPIP0\" /></VXI-11Interfaces>" +
            "<GPIBPciInterfaces><Interface name=\"gpib0\" visaname=\"GPIB0\" SystemController=\"1\" Label=\"x\" /></GPIBPciInterfaces></DeviceIO>";

        [Fact]
        public void SetsAndReadsAnInterfaceAttribute()
        {
            var old = Swap(Config);
            try
            {
                string output;
                // The lower-case "tcpip0" still finds the TCPIP0 entry, and the attribute is added
                // with the casing given on the command line.
                Assert.Equal(0, Run(out output, "1", "tcpip0", "AutoDiscover", "true"));
                Assert.Equal("true", XDocument.Load(ConfigFile).Root.Element("VXI-11Interfaces").Element("Interface").Attribute("AutoDiscover").Value);
                // The attribute name matches without regard to case when read, so "autodiscover"
                // finds the AutoDiscover just written as true, giving exit 3.
                Assert.Equal(3, Run(out output, "2", "TCPIP0", "autodiscover"));
                Assert.Equal(0, Run(out output, "1", "GPIB0", "systemcontroller", "0"));
                // The value "0" written just before reads back as false, giving exit 2.
                Assert.Equal(2, Run(out output, "2", "GPIB0", "SystemController"));
            }
            finally
            {
                Restore(old);
            }
        }

        [Fact]
        public void FailsOnMissingArgumentsUnknownEntriesNonFlagValuesAndMissingFile()
        {
            var old = Swap(Config);
            try
            {
                string output;
                // No arguments at all.
                Assert.Equal(1, Run(out output));
                // Mode 3 is neither set nor read.
                Assert.Equal(1, Run(out output, "3", "TCPIP0", "AutoDiscover"));
                // A set with no value.
                Assert.Equal(1, Run(out output, "1", "TCPIP0", "AutoDiscover"));
                Assert.Equal(1, Run(out output, "2", "TCPIP0"));
                // A visa name that no interface carries.
                Assert.Equal(1, Run(out output, "1", "USB0", "AutoDiscover", "true"));
                // Label holds "x", which is not a flag.
                Assert.Equal(1, Run(out output, "2", "GPIB0", "Label"));
                Assert.Equal(1, Run(out output, "2", "GPIB0", "NoSuchAttribute"));
                // Swap(null) deletes the file, so the next two commands find nothing to open.
                Swap(null);
                Assert.Equal(1, Run(out output, "1", "TCPIP0", "AutoDiscover", "true"));
                // The failure must be reported by the program itself, not by an unhandled
                // exception trace in the output.
                Assert.DoesNotContain("Unhandled", output);
                Assert.Equal(1, Run(out output, "2", "TCPIP0", "AutoDiscover"));
                Assert.DoesNotContain("Unhandled", output);
                // The set command must not create the file when it is missing.
                Assert.False(File.Exists(ConfigFile));
            }
            finally
            {
                Restore(old);
            }
        }
    }
}
