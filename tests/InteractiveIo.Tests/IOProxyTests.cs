/*
 * Drives an IOProxy session, through the IOLocalClient handed to it, against the program under
 * stubs/Instrument reached over loopback. StartInstrument is internal so that other tests can
 * share it: it runs the program under mono with port 0 and reads back the port it prints. Each
 * proxy call fills an OperationResponse, whose Result, Content or Error the test checks. A final
 * open to a loopback port with no listener checks the failure path.
 */
using System;
using System.Diagnostics;
using System.IO;
using ConnectionExpert.Server.Components.InteractiveIO;
using ConnectionExpert.Server.Components.IO;
using Connectivity.Common;
using Tests.Shared;
using Xunit;

namespace InteractiveIo.Tests
{
    public class IOProxyTests
    {
        internal static Process StartInstrument(out string port)
        {
            // Argument 0 lets the instrument choose its port, and the working directory is set to
            // the executable's own folder.
            string exe = ProgramRunner.Exe("stubs/Instrument", "Instrument.exe");
            var instrument = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            });
            // ReadLine blocks until the first output line arrives, and the field after its first
            // colon is taken as the port number, as text.
            port = instrument.StandardOutput.ReadLine().Split(':')[1];
            return instrument;
        }

        /// The interactive session itself, over ConnectionExpert.Server.Components.IO's in-process VISA client (the client the server hands out under
        /// Mono): open a LAN socket session, *IDN? and its answer, status byte, clear, close.
        [Fact]
        public void ProxySessionOverLocalClientReachesTheInstrument()
        {
            using (Process instrument = StartInstrument(out string port))
            {
                try
                {
                    var proxy = new IOProxy(new LoggerFactory().CreateLogger<IOProxyTests>(), new IOLocalClient());
                    var open = new OperationResponse();
                    proxy.OpenConnection("TCPIP0::127.0.0.1::" + port + "::SOCKET", 0, open);
                    // A negative Result means failure, and Error becomes the assert message so the
                    // reason shows.
                    Assert.True(open.Result >= 0, open.Error);
                    Assert.True(proxy.IsConnected);

                    var idn = new OperationResponse();
                    proxy.SendCommandAndReadResponse("*IDN?", idn);
                    Assert.Equal("Stand-in,SCPI Instrument,0,1.0", idn.Content);

                    var stb = new OperationResponse();
                    proxy.ReadStb(stb);
                    // The status byte comes back formatted as hex, then decimal in parentheses.
                    Assert.Equal("<- 0x00, (0)", stb.Content);

                    var clear = new OperationResponse();
                    proxy.DeviceClear(clear);
                    Assert.Equal("*Device Clear", clear.Content);

                    var close = new OperationResponse();
                    proxy.CloseConnection(close);
                    Assert.Equal(0, close.Result);
                    Assert.False(proxy.IsConnected);

                    // a LAN address nothing listens on: the open fails with VISA's status and its description
                    var bad = new OperationResponse();
                    new IOProxy(new LoggerFactory().CreateLogger<IOProxyTests>(), new IOLocalClient()).OpenConnection("TCPIP0::127.0.0.1::1::SOCKET", 0, bad);
                    // Unchecked because 0xBFFF0011 is above int.MaxValue, and it becomes the
                    // negative status VISA returns.
                    Assert.Equal(unchecked((int)0xBFFF0011), bad.Result); // VI_ERROR_RSRC_NFOUND
                    Assert.NotEqual(string.Empty, bad.Error);
                }
                finally
                {
                    // Kill sits in finally so the instrument process ends even when an assert
                    // throws; the using block then disposes the Process object.
                    instrument.Kill();
                }
            }
        }
    }
}
