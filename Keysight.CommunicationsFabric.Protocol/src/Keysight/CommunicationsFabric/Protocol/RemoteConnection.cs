// The process node's link to its hub, and the hub's start (MManagerHost). Both take the hub's port from the
// application setting "mManagerPort" (appSettings of the program's .config), else 8766; the hub listens on the loopback address only.
using System;
using System.Configuration;
using System.Globalization;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
    public static class RemoteConnection
    {
        internal const string DontLink = "/dontlink/";

        /// <summary>How long EstablishAndWait waits; the link monitor gives up on one open after as long.</summary>
        private const int OpenTimeoutMilliseconds = 60000;

        private static readonly object Sync = new object();
        private static CommunicationClientMonitor monitor;
        private static CommunicationClientMonitor.MonitorNotifierAdapter notifier;
        private static bool refused;

        /// <summary>The hub's port: setting "mManagerPort", else 8766.</summary>
        internal static int HubPort
        {
            get
            {
                int port;
                string text = ConfigurationManager.AppSettings["mManagerPort"];
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) ? port : CommunicationIOTcpSocket.DefaultPort;
            }
        }

        /// <summary>Links the process node to the hub on this machine; the link reconnects by itself.</summary>
        public static void Establish()
        {
            Establish(null);
        }

        /// <summary>Links to the hub at <paramref name="hostPort"/> ("tcp:host:port", "pipe:"); "/dontlink/" makes this node refuse to link.</summary>
        public static void Establish(string hostPort)
        {
            lock (Sync)
            {
                if (monitor != null || refused)
                {
                    return;
                }

                if (DontLink.Equals(hostPort))
                {
                    refused = true;
                    return;
                }

                var parameters = new ArgMap { { "hostport", hostPort ?? "tcp:127.0.0.1:" + HubPort.ToString(CultureInfo.InvariantCulture) } };
                notifier = new CommunicationClientMonitor.MonitorNotifierAdapter(LogManager.GetLogger("RemoteConnection"));
                monitor = new CommunicationClientMonitor(CommunicationManager.Instance, parameters, notifier);
            }
        }

        /// <summary>Establish, then wait until the link is up; throws TimeoutException when it did not come up in time.</summary>
        public static void EstablishAndWait()
        {
            Establish();
            EventWaitHandle connected;
            lock (Sync)
            {
                connected = notifier?.GetConnectedEvent();
            }

            if (connected != null && !connected.WaitOne(OpenTimeoutMilliseconds))
            {
                throw new TimeoutException("Timeout waiting for the connection to the hub");
            }
        }

        public static void Close()
        {
            lock (Sync)
            {
                monitor?.Close();
                monitor = null;
                notifier = null;
                refused = false;
            }
        }
    }

    /// <summary>
    /// Runs the hub (MManager) in this process: other processes' nodes link to it with RemoteConnection.Establish(),
    /// and this process's node is the hub's own node.
    /// </summary>
    public static class MManagerHost
    {
        private static readonly object Sync = new object();
        private static MManager hub;

        /// <summary>Starts the hub on the loopback address at RemoteConnection.HubPort.</summary>
        public static void Start()
        {
            Start(RemoteConnection.HubPort);
        }

        /// <summary>Starts the hub on the loopback address at <paramref name="port"/>; returns once its listener has started.</summary>
        public static void Start(int port)
        {
            lock (Sync)
            {
                if (hub != null)
                {
                    return;
                }

                var ready = new EventWaitHandle(false, EventResetMode.ManualReset);
                var listener = new ArgMap
                {
                    { "listenerType", typeof(TcpSocketListener) },
                    { "svrPort", port },
                    { "svrAddress", "127.0.0.1" },
                    { "allowedSecTypes", "sl@" },
                    { "allowedAuthType", "@s" },
                };
                var config = new ArgMap { { "svrListenerList", new ArgList { listener } }, { "readySvrEvent", ready } };
                hub = new MManager(CommunicationManager.Instance);
                hub.StartServer("mManager", config);
                ready.WaitOne(5000);
            }
        }

        public static void Stop()
        {
            lock (Sync)
            {
                hub?.StopServer();
                hub?.Dispose();
                hub = null;
            }
        }
    }
}
