/*
 * Start of the IO helper (DrariTix.exe): started by ConnectionExpert.Server.Components.IO's IORemoteClient as
 * "DrariTix.exe <parentPid> <portName> <testMode>", it serves DrariTixImplementation on the IPC port <portName> under
 * the URI the client asks for, writes its diagnostic text to standard output, and runs until the client sets the named
 * event <portName>C, the parent process is gone, or a client calls Exit.
 */
namespace Dorbelio.GartaLin.Connectivity.IOServer
{
    using System;
    using System.Diagnostics;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Threading;

    public static class RemoteServer
    {
        public delegate void AppendTextDelegate(String text);

        /// <summary>Where DrariTixImplementation.DebugPrint writes.</summary>
        public static AppendTextDelegate mAppendTextDelegate;

        public static void Main(String[] args)
        {
            int parentPid = Int32.Parse(args[0]);
            String portName = args[1];

            mAppendTextDelegate = Console.Write;
            DrariTixImplementation.VerboseLevel = IoDebugSettings.GetAttributeValueInt("DrariTix", "VerboseLevel", 0);

            ChannelServices.RegisterChannel(new IpcServerChannel(portName), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(DrariTixImplementation), "KeysightIORemoteServerURI", WellKnownObjectMode.Singleton);

            using (EventWaitHandle exitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, portName + "C"))
            {
                while (!exitEvent.WaitOne(500) && ProcessIsRunning(parentPid))
                {
                }
            }
        }

        private static bool ProcessIsRunning(int pid)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    return !process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
