/*
 * Checks log rotation at start-up: an existing log bigger than IoLog.MaxLogFileSize is moved,
 * whole, to a .previous.log file beside it, and a new, smaller log takes its place.
 */
using System.IO;
using Agilent.GartaLin.Connectivity;
using Xunit;

namespace GartaLinConnectivity.Tests
{
    public class IoLogTests
    {
        [Fact]
        public void OversizedLogInAFolderWithADotMovesToPreviousBesideIt()
        {
            // The dot in the folder name is the case under test: the moved file must still be
            // trace.previous.log inside this folder.
            string dir = Path.Combine(Path.GetTempPath(), "iolog.tests");
            string log = Path.Combine(dir, "trace");
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(log, new string('x', 2048));
                // MaxLogFileSize is static and set before Initialize, which measures the 2048-byte
                // file against it.
                IoLog.MaxLogFileSize = 1024;
                IoLog.Initialize(log);
                IoLog.Uninitialize();

                Assert.Equal(2048, new FileInfo(Path.Combine(dir, "trace.previous.log")).Length);
                Assert.True(new FileInfo(log).Length < 1024);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
