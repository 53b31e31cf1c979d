/*
 * Tests the VISA session classes against the program under stubs/Instrument, which
 * InstrumentFixture starts once for the class and kills after its tests. The fixture runs the
 * program under mono on port 0 and parses the port it prints. The tests build SOCKET and INSTR
 * addresses from that port. Others check that malformed names and wrong resource classes are
 * rejected, and that GPIB and USB opens end with resource-not-found.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Ivi.Visa;
using Keysight.Visa;
using Xunit;

namespace KeysightVisa.Tests
{
    // Starts the stand-in SCPI instrument (stubs/Instrument) on a free loopback port for the tests of this class.
    public sealed class InstrumentFixture : IDisposable
    {
        private readonly Process _process;

        public InstrumentFixture()
        {
            // The path is fixed to the Debug build output, so the instrument must already be built
            // in Debug.
            string exe = Path.Combine(RepoRoot(), "stubs", "Instrument", "bin", "Debug", "Instrument.exe");
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLineAsync with Wait caps start-up at 20 seconds, where a plain ReadLine could
            // block the fixture indefinitely.
            var line = _process.StandardOutput.ReadLineAsync();
            if (!line.Wait(20000))
                throw new TimeoutException("The stand-in instrument did not start.");
            // The port is the run of digits after the last colon at the end of the line; e.g. a
            // line ending ":41234" gives 41234. Without a match the group is empty and int.Parse
            // throws.
            Port = int.Parse(Regex.Match(line.Result, @":(\d+)$").Groups[1].Value);
        }

        public int Port { get; private set; }

        public void Dispose()
        {
            // The instrument is killed only while it is still running, then the Process handle is
            // released.
            if (!_process.HasExited)
                _process.Kill();
            _process.Dispose();
        }

        private static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs from the test binaries' folder to the first ancestor that holds
            // Directory.Build.props and is not itself named tests.
            while (!File.Exists(Path.Combine(dir.FullName, "Directory.Build.props")) || dir.Name == "tests")
                dir = dir.Parent;
            return dir.FullName;
        }
    }

    public class SessionTests : IClassFixture<InstrumentFixture>
    {
        /// <summary>
        /// VISA status codes as signed ints, written unchecked because the hex values exceed
        /// int.MaxValue.
        /// </summary>
        private const int InvalidResourceName = unchecked((int)0xBFFF0012);
        private const int ResourceNotFound = unchecked((int)0xBFFF0011);
        private readonly InstrumentFixture _instrument;

        public SessionTests(InstrumentFixture instrument)
        {
            _instrument = instrument;
        }

        [Fact]
        public void IdnQueryThroughRawIOReachesTheInstrumentOverSocketAndInstr()
        {
            using (var socket = new TcpipSocketSession("TCPIP0::127.0.0.1::" + _instrument.Port + "::SOCKET"))
            {
                socket.TimeoutMilliseconds = 5000;
                // With the termination character enabled, ReadString stops at the newline the
                // instrument sends, and the expected string keeps that newline.
                socket.TerminationCharacterEnabled = true;
                socket.RawIO.Write("*IDN?\n");
                Assert.Equal("Stand-in,SCPI Instrument,0,1.0\n", socket.RawIO.ReadString());
                Assert.Equal("SOCKET", socket.ResourceClass);
                // The session exposes its port as a short, hence the cast.
                Assert.Equal((short)_instrument.Port, socket.Port);
            }

            // An INSTR resource goes to port 5025 unless VISA_STUB_INSTR_PORT names another.
            Environment.SetEnvironmentVariable("VISA_STUB_INSTR_PORT", _instrument.Port.ToString());
            using (var instr = new TcpipSession("TCPIP0::127.0.0.1::INSTR"))
            {
                instr.TimeoutMilliseconds = 5000;
                // No newline is sent here, unlike the SOCKET write, yet the reply still ends in a
                // newline and the read reports EndReceived.
                instr.RawIO.Write("*IDN?");
                ReadStatus status;
                Assert.Equal("Stand-in,SCPI Instrument,0,1.0\n", instr.RawIO.ReadString(1024, out status));
                Assert.Equal(ReadStatus.EndReceived, status);
                // The resource name reported back has the device name inst0 filled in, which the
                // opened name left out.
                Assert.Equal("TCPIP0::127.0.0.1::inst0::INSTR", instr.ResourceName);
            }
        }

        [Fact]
        public void ParseRejectsMalformedNamesAndSessionsRejectOtherClasses()
        {
            using (var manager = new ResourceManager())
            {
                // notaport is not a number where the port belongs, so Parse throws with the
                // invalid-name status.
                var error = Assert.Throws<NativeVisaException>(() => manager.Parse("TCPIP0::127.0.0.1::notaport::SOCKET"));
                Assert.Equal(InvalidResourceName, error.ErrorCode);
                // A GPIB INSTR name without a primary address is rejected with the same status.
                Assert.Equal(InvalidResourceName, Assert.Throws<NativeVisaException>(() => manager.Parse("GPIB0::INSTR")).ErrorCode);

                // Parsing accepts lowercase input and reports the class in uppercase.
                ParseResult parsed = manager.Parse("tcpip::localhost::5025::socket");
                Assert.Equal(HardwareInterfaceType.Tcp, parsed.InterfaceType);
                Assert.Equal("SOCKET", parsed.ResourceClass);
            }

            // A well-formed name of another resource class is refused before anything is opened.
            Assert.Throws<ArgumentOutOfRangeException>(() => new TcpipSession("TCPIP0::127.0.0.1::" + _instrument.Port + "::SOCKET"));
            // A name cut short fails to parse inside the constructor and carries the invalid-name
            // code.
            Assert.Equal(InvalidResourceName, Assert.Throws<NativeVisaException>(() => new TcpipSocketSession("TCPIP0::")).ErrorCode);
        }

        [Fact]
        public void GpibAndUsbOpensFailWithResourceNotFound()
        {
            // Well-formed GPIB and USB names parse but find no device, so opening them fails with
            // resource-not-found.
            Assert.Equal(ResourceNotFound, Assert.Throws<NativeVisaException>(() => new GpibSession("GPIB0::22::INSTR")).ErrorCode);
            Assert.Equal(ResourceNotFound, Assert.Throws<NativeVisaException>(() => new UsbSession("USB0::0x2A8D::0x0101::MY0001::INSTR")).ErrorCode);
        }
    }
}
