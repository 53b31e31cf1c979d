/*
 * The server's start program: starts the fabric hub on this machine, then the
 * server with the command-line arguments, and runs until SIGINT or SIGTERM, when it stops the server.
 * Options of its own: -hubport N (the hub's port; else appSetting mManagerPort, else 8766).
 * The files the server reads from the configuration data folder (logging.xml, ServerConfigurations.json) ship beside
 * the program and are put there (as the installer would) when absent or older.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ConnectionExpert.Framework;
using Keysight.CommunicationsFabric.Protocol;
using Mono.Unix;
using Mono.Unix.Native;

namespace ConnectionExpert.Server.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var arguments = new List<string>(args);
            var hubPortIndex = arguments.IndexOf("-hubport");
            if (hubPortIndex >= 0 && hubPortIndex + 1 < arguments.Count)
            {
                var port = int.Parse(arguments[hubPortIndex + 1]);
                arguments.RemoveRange(hubPortIndex, 2);
                MManagerHost.Start(port);
                RemoteConnection.Establish("tcp:127.0.0.1:" + port);
            }
            else
            {
                MManagerHost.Start();
            }

            foreach (var file in new[] { "logging.xml", "ServerConfigurations.json" })
            {
                InstallDataFile(file);
            }

            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            var server = new ServerEntry(arguments.ToArray());
            server.StartServer();
            new Thread(() =>
            {
                while (!server.IsRunning)
                {
                    Thread.Sleep(100);
                }

                Console.WriteLine("Server is running.");
            }) { IsBackground = true }.Start();

            UnixSignal.WaitAny(signals);
            Console.WriteLine("Stopping the server.");
            var stopping = new PendingOperations();
            SynchronizationContext.SetSynchronizationContext(stopping);
            server.StopServer();
            stopping.WaitForAll();
            MManagerHost.Stop();
            Console.WriteLine("Server stopped.");
            return 0;
        }

        private static void InstallDataFile(string name)
        {
            var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            var installed = name.GetConfigurationDataFolderPath();
            if (!File.Exists(installed) || File.GetLastWriteTimeUtc(installed) < File.GetLastWriteTimeUtc(shipped))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(installed));
                File.Copy(shipped, installed, true);
            }
        }

        /// <summary>Counts the asynchronous operations (StopServer) started under it, so the program can wait for them to end.</summary>
        private sealed class PendingOperations : SynchronizationContext
        {
            private int mPending;

            public override void OperationStarted()
            {
                Interlocked.Increment(ref mPending);
            }

            public override void OperationCompleted()
            {
                lock (this)
                {
                    mPending--;
                    Monitor.PulseAll(this);
                }
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                ThreadPool.QueueUserWorkItem(_ => d(state));
            }

            public void WaitForAll()
            {
                lock (this)
                {
                    while (mPending > 0)
                    {
                        Monitor.Wait(this);
                    }
                }
            }
        }
    }
}
