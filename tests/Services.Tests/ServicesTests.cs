using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ConnectionExpert.Native;
using Keysight.CommunicationsFabric.Protocol;
using Tests.Shared;
using Xunit;

namespace Services.Tests
{
    /// <summary>
    /// The hub on a free loopback port, run by this process's node, which also holds the service the setup client
    /// calls ("Connectivity.InstrumentDiscoveryService"): it stands in for the server and records what it is asked.
    /// </summary>
    public sealed class ServerStandIn : IDisposable
    {
        private readonly MService service;

        public ServerStandIn()
        {
            // The listener reads its port as a short, so the port is picked below 32768.
            Port = 20000 + new Random().Next(12000);
            var probe = new TcpListener(IPAddress.Loopback, Port);
            probe.Start();
            probe.Stop();
            MManagerHost.Start(Port);
            service = new MService("Connectivity.InstrumentDiscoveryService", new ArgMap());
            service.ServiceCalledCallback = p =>
            {
                Calls.Add(Tuple.Create(p.OperationId, p.Payload));
                p.ResponseCallback(new ArgMap { { "GetSpecificNonConfigKey", "KeysightInstrumentDiscoveryService" } }, null);
            };
            service.Start();
        }

        public int Port { get; }

        public BlockingCollection<Tuple<string, ArgMap>> Calls { get; } = new BlockingCollection<Tuple<string, ArgMap>>();

        public void Dispose()
        {
            service.Close();
            MManagerHost.Stop();
        }
    }

    public class ServicesTests : IClassFixture<ServerStandIn>
    {
        private readonly ServerStandIn server;

        public ServicesTests(ServerStandIn server)
        {
            this.server = server;
            while (server.Calls.TryTake(out _))
            {
            }
        }

        [Fact]
        public void DiscoveryShimAsksTheServerForTheDiscoveryServiceOnStartAndOnStop()
        {
            using (var service = MonoService.Start("Connectivity.LegacyDiscoveryService", "Connectivity.LegacyDiscoveryService.exe", server.Port))
            {
                Assert.True(server.Calls.TryTake(out var started, 20000), "start never reached the server");
                Assert.Equal("GetSpecificNonConfigKeyValue_Method", started.Item1);
                Assert.Equal("GetDiscoveryServiceName", started.Item2.GetString("GetSpecificNonConfigKey"));
                Assert.False(server.Calls.TryTake(out _, 1000), "start asked more than once");

                // The process does not always end after OnStop: the fabric's idle worker threads can keep Mono's
                // shutdown waiting once the link was closed and opened again. Its exit is not this job.
                service.Signal();
                Assert.True(server.Calls.TryTake(out var stopped, 20000), "stop never reached the server");
                Assert.Equal("GetSpecificNonConfigKeyValue_Method", stopped.Item1);
                Assert.Equal("GetDiscoveryServiceName", stopped.Item2.GetString("GetSpecificNonConfigKey"));
            }
        }

        [Fact]
        public void IoShimStartsNothingWhileTheIoServiceDoesNotReportLegacyServicesEnabled()
        {
            using (var service = MonoService.Start("LegacyIOLibrariesService", "LegacyIOLibrariesService.exe", server.Port))
            {
                Assert.False(server.Calls.TryTake(out _, 3000), "the discovery service was asked to start");
                Assert.Equal(0, service.Stop());
                Assert.Empty(server.Calls);
            }
        }

        [Fact]
        public void IoShimForwardsOnlyCustomCommandsThatNameACommand()
        {
            // What reaches the IO service shows in the native layer: forwarding opens its command events, which are
            // absent here (no IO service), leaving this thread's last error at ERROR_FILE_NOT_FOUND.
            var shim = new LegacyIOLibrariesService.LegacyIOLibrariesService();
            MethodInfo onCustomCommand = typeof(LegacyIOLibrariesService.LegacyIOLibrariesService).GetMethod("OnCustomCommand", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var code in new[] { 139, 142 })
            {
                Assert.True(GlobalObjectsNative.CloseHandle(GlobalObjectsNative.OpenEvent(GlobalObjectsNative.EVENT_ALL_ACCESS, false, @"Global\__AgilentIOLibrariesServiceIsRunning")));
                Assert.Equal(0u, GlobalObjectsNative.GetLastError());

                onCustomCommand.Invoke(shim, new object[] { code });
                Assert.Equal(code == 142 ? 2u : 0u, GlobalObjectsNative.GetLastError());
            }
        }
    }

    /// <summary>A built service copied beside a .config naming the hub's port, run with mono-service as its user would.</summary>
    internal sealed class MonoService : IDisposable
    {
        private readonly Process process;
        private readonly string dir;
        private readonly string lockFile;

        private MonoService(Process process, string dir, string lockFile)
        {
            this.process = process;
            this.dir = dir;
            this.lockFile = lockFile;
        }

        public static MonoService Start(string folder, string exe, int hubPort)
        {
            string dir = ProgramRunner.TempDir();
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(ProgramRunner.Exe(folder, exe))))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(dir, exe + ".config"),
                "<configuration><appSettings><add key=\"mManagerPort\" value=\"" + hubPort + "\" /></appSettings></configuration>");
            string lockFile = Path.Combine(dir, "service.lock");
            var process = Process.Start(new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + dir + " --no-daemon " + exe)
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
            });
            var watch = Stopwatch.StartNew();
            while (!File.Exists(lockFile) && !process.HasExited && watch.ElapsedMilliseconds < 20000)
                Thread.Sleep(100);
            Assert.True(File.Exists(lockFile), exe + " did not start");
            return new MonoService(process, dir, lockFile);
        }

        /// <summary>kill -TERM $(cat lock file), which makes mono-service call OnStop.</summary>
        public void Signal()
        {
            using (var kill = Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()))
                kill.WaitForExit();
        }

        /// <summary>Signal; the exit code, once the service ended and removed its lock file.</summary>
        public int Stop()
        {
            Signal();
            Assert.True(process.WaitForExit(30000), "service did not stop");
            Assert.False(File.Exists(lockFile));
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit(5000);
            process.Dispose();
            Directory.Delete(dir, true);
        }
    }
}
