using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using ConnectionExpert.Server.Components.IO;
using Tests.Shared;
using Xunit;

namespace IoHelper.Tests
{
    public class IoHelperTests
    {
        private static Process StartMono(string exe, string args)
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            });
        }

        /// The helper, started as IORemoteClient starts it (parent pid, port name, test mode), answers the client's
        /// contract over the IPC URL the client builds: Ready, the VISA choice, and a *IDN? query through VISA to the
        /// stand-in instrument on loopback.
        [Fact]
        public void HelperAnswersTheClientContractOverIpc()
        {
            using (Process instrument = StartMono(ProgramRunner.Exe("stubs/Instrument", "Instrument.exe"), "0"))
            {
                string port = instrument.StandardOutput.ReadLine().Split(':')[1];
                string portName = "IPCPortTest" + Process.GetCurrentProcess().Id + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                Process helper = StartMono(ProgramRunner.Exe("DrariTix", "DrariTix.exe"),
                    Process.GetCurrentProcess().Id + " " + portName + " False");
                try
                {
                    var server = (IIoCommunicationServer)Activator.GetObject(typeof(IIoCommunicationServer),
                        string.Format("ipc://{0}/{1}", portName, "KeysightIORemoteServerURI"));
                    bool ready = false;
                    for (int i = 0; i < 100 && !ready; i++)
                    {
                        try { ready = server.Ready(); } catch (Exception) { Thread.Sleep(100); }
                    }
                    Assert.True(ready, "helper did not answer Ready");

                    server.SetUseKeysightVisa(true);
                    Assert.True(server.GetUseKeysightVisa());

                    Assert.Equal(0, server.ViOpenDefaultRM(out int rm));
                    Assert.Equal(0, server.ViOpen(rm, "TCPIP0::127.0.0.1::" + port + "::SOCKET", 0, 2000, out int vi));
                    byte[] query = Encoding.ASCII.GetBytes("*IDN?\n");
                    Assert.Equal(0, server.ViWrite(vi, query, query.Length, out int written));
                    Assert.Equal(query.Length, written);
                    server.ViRead(vi, out string idn, 1024);
                    Assert.Equal("Stand-in,SCPI Instrument,0,1.0", idn.TrimEnd('\n'));
                    Assert.Equal(0, server.ViClose(vi));

                    // a call the client makes in another ref/out form than the helper declares it; the session is closed
                    Assert.Equal(-1073807346, server.ViReadSTB(vi, out short status)); // VI_ERROR_INV_OBJECT
                }
                finally
                {
                    if (!helper.HasExited)
                        helper.Kill();
                    instrument.Kill();
                }
            }
        }
    }
}
