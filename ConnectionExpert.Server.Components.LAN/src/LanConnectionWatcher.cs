/*
 * Tracks whether the machine has usable LAN connectivity and reacts when that changes.
 * StartMonitor records the current state and subscribes to both NetworkChange events. Each event
 * re-evaluates availability and acts only on a real flip. On reconnect, it flags statically
 * defined TCPIP devices for reconnect and reruns discovery on the TCPIP interfaces. On disconnect,
 * it starts a thread that marks healthy TCPIP devices as failed every 10 seconds until the stop
 * event is set. The monitoring flag, the last-known state and the locks are static, so all
 * instances share them.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using System;
using System.Threading;
using System.Net.NetworkInformation;
using System.Linq;

namespace ConnectionExpert.Server.Components.LAN
{
    public class LanConnectionWatcher : IDisposable
    {
        #region private fields

        private System.IServiceProvider mServiceProvider;
        private readonly IInstrumentDiscoveryEngine mEngine;
        private readonly ILogger mLogger;
        private readonly IInstrumentRepository mRepository;
        
        /// <summary>
        /// Starts unsignaled; it is Reset on disconnect and Set on reconnect or Dispose, which ends
        /// the phantom-watcher loop.
        /// </summary>
        private ManualResetEvent mPhantomWatcherStopEvent = new ManualResetEvent(false);

        #endregion

        #region public methods

        public LanConnectionWatcher(IServiceProvider serviceProvider, IInstrumentRepository model, IInstrumentDiscoveryEngine engine, ILoggerFactory loggerFactory)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            if (engine == null)
            {
                throw new ArgumentNullException("engine");
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            mServiceProvider = serviceProvider;
            mRepository = model;
            mEngine = engine;
            mLogger = loggerFactory.CreateLogger<LanConnectionWatcher>();
        }
        #endregion
        #region public method

        public void StartMonitor()
        {
            // The lock and the static flag make repeated calls subscribe only once, even across
            // instances.
            lock (s_eventLockObject)
            {
                if (!s_monitoring)
                {
                    s_monitoring = true;

                    // Stores a baseline so that the first event acts only if the state differs
                    // from the state at startup.
                    s_networkIsAvailable = IsNetworkAvailable();

                    // we also get an event when network address changed - to catch external vpn adaptor appearing.
                    NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
                    NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;

                    mLogger.LogInformation("Start to monitor network availability.");
                }
            }
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            SignalNetworkAvailChange();
        }

        /// <summary>
        /// Returns true only if the OS reports a network and some interface meets every test here.
        /// It must be Up and not a tunnel or loopback. Its name must not contain "virtualbox" or
        /// "vmware" in any case. It must have both received and sent IPv4 bytes, so an adapter that
        /// is up but has never carried traffic does not count.
        /// </summary>
        private bool IsNetworkAvailable()
        {
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                var nics = NetworkInterface.GetAllNetworkInterfaces();

                //  Am I connected?
                foreach (NetworkInterface network in nics)
                {
                    if (network.OperationalStatus == OperationalStatus.Up)                         // The state is Up
                    {
                        if ((network.NetworkInterfaceType != NetworkInterfaceType.Tunnel)          // Tunneling the T-com.
                            && (network.NetworkInterfaceType != NetworkInterfaceType.Loopback)     // Loopback are we sure?
                            && network.Name != null
                            && network.Name.ToLower().IndexOf("virtualbox") < 0                    // VirtualBox is not our concern
                            && network.Name.ToLower().IndexOf("vmware") < 0)                       // vmWare is not our concern either
                        {
                            // do we actually have a viable connection?
                            IPv4InterfaceStatistics v4 = network.GetIPv4Statistics();
                            if (v4.BytesReceived > 0 && v4.BytesSent > 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unsubscribes both handlers; the flag makes a second call do nothing.
        /// </summary>
        public void StopMonitor()
        {
            lock (s_eventLockObject)
            {
                if (s_monitoring)
                {
                    s_monitoring = false;
                    NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
                    NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;

                    mLogger.LogInformation("Stop to monitor network availability.");
                }
            }
        }

        /// <summary>
        /// Setting the event lets a running phantom-watcher thread exit at its next wait, at most
        /// 10 seconds later.
        /// </summary>
        public void Dispose()
        {
            StopMonitor();
            mPhantomWatcherStopEvent.Set();
        }

        private static object s_eventLockObject = new object();
        protected static bool s_monitoring = false;

        #endregion

        #region private methods

        private static bool s_networkIsAvailable = false;
        private static object s_networkAvailableLockObj = new object();

        /// <summary>
        /// Availability is measured before taking the lock. The comparison, the update and the
        /// handling then all run under it, so a second change waits until the first has been
        /// handled, including any discovery wait.
        /// </summary>
        private void SignalNetworkAvailChange()
        {
            var networkIsAvailable = IsNetworkAvailable();

            lock (s_networkAvailableLockObj)
            {
                if (s_networkIsAvailable != networkIsAvailable)
                {
                    s_networkIsAvailable = networkIsAvailable;
                    HandleNetworkAvailableChange();
                }
            }
        }

        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            SignalNetworkAvailChange();
        }

        private void HandleNetworkAvailableChange()
        {
            if (s_networkIsAvailable)
            {
                mLogger.LogInformation("Network is enabled.");
                mPhantomWatcherStopEvent.Set();
                RequestLanInstrumentsDiscovery();
            }
            else
            {
                mLogger.LogInformation("Network is disabled.");
                mPhantomWatcherStopEvent.Reset();
                // Each disconnection starts a new watcher thread after the event has been Reset.
                var phantomWatcherThread = new Thread(WatchForPhantomDevicesWhileDisconnected);
                phantomWatcherThread.Start();
            }
        }

        private void RequestLanInstrumentsDiscovery()
        {
            // These interfaces drive both the mDNS pause and the discovery pass below.
            var interfaces = mRepository.GetInterfacesOfVisaType(VisaInterfaceType.TcpipInstrument);
            var lanAgent = mServiceProvider.GetService<MDnsWatcher>();

            // need to pause mdns before discovery to avoid mDns hang
            foreach (var interfaceModel in interfaces)
            {
                // mDNS is paused only when a "tcpip0" interface has AutoDiscoverDevices enabled
                // and an MDnsWatcher is registered. The loop at 485 restarts it under the same
                // conditions.
                if (interfaceModel.VisaName.Equals("tcpip0", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (lanAgent != null && ((ModelInterfaceTcpip)interfaceModel).AutoDiscoverDevices)
                        lanAgent.StopMdns();
                    break;
                }
            }

            // Materializes the device list with ToList before setting Reconnect on each statically
            // defined TCPIP device.
            foreach (ModelDeviceTcpip device in mRepository.GetDevices().Where(d => d is ModelDeviceTcpip && d.StaticallyDefined).Select(d => d as ModelDeviceTcpip).ToList())
            {
                device.WhatsHappening = WHATSHAPPENENUM.Reconnect;
                mLogger.LogInformation(string.Format("network reconnected; set Reconnect property for {0}", device.VisaName));
            }

            // One tracker is shared by all work items, and AddTracking registers each item before
            // Discover, so the wait below covers every interface.
            var tracker = new RequestTracker();
            mLogger.LogInformation(string.Format("network reconnected; do LAN discovery started."));
            
            foreach (var interfaceModel in interfaces)
            {
                var wi = new WorkItem(interfaceModel, WorkItemIntent.Lazy, tracker);
                wi.AddTracking();
                mEngine.Discover(wi);
            }

            // Waits up to 60000 ms (60 s) or until the engine is cancelled; the outcome is only
            // logged.
            var result = tracker.WaitForTrackedItemsToComplete(mEngine.CancellationToken.Token, 60000);

            mLogger.LogInformation(string.Format("network reconnected; do LAN discovery finished:{0}", result));
            
            foreach (var interfaceModel in interfaces)
            {
                if (interfaceModel.VisaName.Equals("tcpip0", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (lanAgent != null && ((ModelInterfaceTcpip)interfaceModel).AutoDiscoverDevices)
                        lanAgent.StartMdns();
                    break;
                }
            }

        }

        private void WatchForPhantomDevicesWhileDisconnected()
        {
            mLogger.LogInformation("Starting.");
            // WaitOne returns true once the event is set, which ends the loop. Each 10000 ms
            // timeout runs another pass instead.
            while (!mPhantomWatcherStopEvent.WaitOne(10000))
            {
                // Only devices not yet failed are picked, so a device is reported once per
                // disconnection unless it recovers in between.
                foreach (ModelDeviceTcpip device in mRepository.GetDevices().Where(d => d is ModelDeviceTcpip && !d.Failed).Select(d => d as ModelDeviceTcpip).ToList())
                {
                    // A clone is changed and passed to the engine's Update, leaving the
                    // repository's own object untouched here.
                    var copy = device.Clone();
                    copy.Failed = true;
                    copy.FailedReason = "No LAN access is available.";
                    mEngine.Update(new WorkItem(copy, WorkItemIntent.Lazy));
                    mLogger.LogInformation(string.Format("Lan disconnected; removing {0}", copy.VisaName));
                }
            }
            mLogger.LogInformation("Stopped.");
        }
        #endregion
    }
}
