/*
 * Turns mDNS announcements for LXI instruments into discover, verify and update requests sent to
 * the instrument discovery engine. StartMonitoringMdnsEvents first waits for statically defined
 * LAN devices to verify, then subscribes to LxiMdnsBrowser and starts two background loops. One
 * loop polls the default TCPIP interface's AutoDiscoverDevices setting and subscribes or
 * unsubscribes to match it. The other loop drains the MdnsAggregator whenever the shared
 * ManualResetEvent is signalled. Each browser event becomes an mDNSRecord, which is queued and
 * later encoded as a ModelDeviceTcpip and dispatched. The static s_monitoring flag, guarded by
 * s_eventLockObject, is shared by all instances, and clearing it ends both loops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Connectivity.Common;
using ConnectionExpert.Server.Components.IO;
using ConnectionExpert.Server.Framework;
using Keysight.GartaLin.Connectivity.MdnsBrowser;

namespace ConnectionExpert.Server.Components.LAN
{
    // MDnswatcher discovers LAN devices via mDNS.

    public class MDnsWatcher : IDisposable
    {
        /// <summary>
        /// Static lock shared by every instance. It serialises start and stop, and it is the
        /// monitor that WaitForStaticDeviceVerificationSuccess waits on.
        /// </summary>
        private static object s_eventLockObject = new object();
        /// <summary>
        /// Static, so one instance starting or stopping changes the flag seen by every other
        /// instance. Both background loops exit when it turns false.
        /// </summary>
        protected static bool s_monitoring;
        /// <summary>
        /// Set to true here and assigned nowhere else in this class, so records normally go through
        /// the aggregator rather than straight to the request methods.
        /// </summary>
        private bool _enableMdnsAggregator = true;

        /// <summary>
        /// Constructor.
        /// </summary>
        public MDnsWatcher(IInstrumentRepository model, ILoggerFactory loggerFactory)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            _model = model;
            mLogger = loggerFactory.CreateLogger<MDnsWatcher>();
            // One event object is shared by the aggregator, which hands it to the sources it
            // creates, and by HandleQueuedMdnsRecords, which blocks on it. It starts unsignalled,
            // so the handler loop sleeps until something is due.
            _mdnsHandleRequest = new System.Threading.ManualResetEvent(false);
            _mdnsAggregator = new MdnsAggregator(_mdnsHandleRequest);
        }

        public bool IsMonitoring
        {
            get { return s_monitoring; }
        }
        /// <summary>
        /// Until an engine is set, RequestAddMdnsRecord and RequestRemoveMdnsRecord return without
        /// acting, so records drained before this call are dropped.
        /// </summary>
        public void SetRequestService(IInstrumentDiscoveryEngine engine)
        {
            mEngine = engine;
        }

        public virtual void StartMonitoringMdnsEvents()
        {
            // The flag is checked and set under the lock, so a second call, from this or another
            // instance, returns without starting a second pair of loops.
            lock (s_eventLockObject)
            {
                if (!s_monitoring)
                {
                    s_monitoring = true;
                    // Monitoring needs a TCPIP interface in the repository. If none is found,
                    // s_monitoring stays true but no loops start and nothing subscribes.
                    GetDefaultInterface();
                    if (_interface != null)
                    {
                        if (_interface.AutoDiscoverDevices)
                        {
                            // This wait runs Monitor.Wait on s_eventLockObject, which releases the
                            // lock while waiting. StopMonitoringMdnsEvents can therefore take the
                            // lock during the wait and clear s_monitoring, which is why the flag
                            // is checked again right after.
                            WaitForStaticDeviceVerificationSuccess();
                            if (!s_monitoring)
                            {
                                return;
                            }
                            StartMdns();
                            mLogger.LogInformation("mDNS Monitoring has started. Registered for service change events.");
                        }

                        // Both loops start even when AutoDiscoverDevices is off. The watcher can
                        // then call StartMdns later if the setting is switched on.
                        var task1 = System.Threading.Tasks.Task.Factory.StartNew(WatchAutoDiscoverDevices);

                        var task2 = System.Threading.Tasks.Task.Factory.StartNew(HandleQueuedMdnsRecords);
                    }
                }
            }
        }

        public virtual void StopMonitoringMdnsEvents()
        {
            lock (s_eventLockObject)
            {
                if (s_monitoring)
                {
                    // The order matters. The handler is unsubscribed first so no new records
                    // arrive, the flag is cleared so both loops end, and the queued records are
                    // discarded. The event is set last to wake HandleQueuedMdnsRecords from
                    // WaitOne. Without that, its thread would block forever and never see the
                    // cleared flag.
                    StopMdns();
                    s_monitoring = false;
                    _mdnsAggregator.Clear();
                    _mdnsHandleRequest.Set();
                    mLogger.LogInformation("mDNS Monitoring has stopped.");
                }
            }
        }


        private void HandleQueuedMdnsRecords()
        {
            while (s_monitoring == true)
            {
                // WaitOne with no timeout blocks until the aggregator signals due records or
                // StopMonitoringMdnsEvents sets the event.
                if (_mdnsHandleRequest.WaitOne())
                {
                    // The event is reset before the records are fetched, not after. A signal that
                    // arrives while this batch is processed then leaves the event set and causes
                    // another pass instead of being lost.
                    _mdnsHandleRequest.Reset();
                    // After a stop, the aggregator has been cleared, so this returns an empty list
                    // and the loop condition then ends the thread.
                    List<mDNSRecord> records = _mdnsAggregator.GetAndResetDueRecords();
                    foreach (mDNSRecord record in records)
                    {                        
                        if (record.IsAdded)
                        {
                            RequestAddMdnsRecord(record);
                        }
                        else
                        {
                            RequestRemoveMdnsRecord(record);
                        }
                    }
                }
            }


            return;
        }


        /// <summary>
        /// A null record or a missing engine is ignored. Instrument Control HTTP records go to
        /// discovery as a new work item. Every other service type is verified, after first
        /// refreshing any statically defined devices at the same LAN location.
        /// </summary>
        public void RequestAddMdnsRecord(mDNSRecord record)
        {
            if (mEngine == null || record == null)
            {
	            return;
            }
            ModelElement elem = EncodeMdnsRecord(record);
            if (record.ServiceType == LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP)
            {
                mEngine.Discover(
                    new WorkItem(elem, WorkItemIntent.Discover)
                    );
                mLogger.LogInformation(
                    string.Format(
                        "Add LXI for {0}, {1} via RequestDiscovery.",
                        record.HostName,
                        record.IpAddress)
                    );
                return;
            }
            
            // EncodeMdnsRecord always builds a ModelDeviceTcpip, so this cast gives a non-null
            // element for the location comparison.
            var lanElement = elem as ModelDeviceTcpip;
            // The list is taken with ToList, so engine calls made inside the loop work on this
            // fixed set of matches.
            var matchingElems = 
                _model.GetDevices()
                .Where(
	                (d) =>
		                d is ModelDeviceTcpip && ((ModelDeviceTcpip)d).IsEquivalentLanLocation(lanElement)
                    )
                .Select(
                    (d) => d as ModelDeviceTcpip
                    ).ToList();
            
            foreach (var existingElement in matchingElems)
            {
                // Check pre-defined devices and update them.
                if (existingElement.StaticallyDefined)
                {
                    // The mDNS details and the cleared failure state are written to the clone, not
                    // to the element returned by the repository. The engine then receives the
                    // clone to verify.
                    var updatedElement = existingElement.Clone() as ModelDeviceTcpip;
                    updatedElement.Failed = false;
                    updatedElement.FailedReason = string.Empty;
                    updatedElement.Manufacturer = lanElement.Manufacturer;
                    updatedElement.ModelNumber = lanElement.ModelNumber;
                    updatedElement.SerialNumber = lanElement.SerialNumber;
                    updatedElement.FirmwareRevision = lanElement.FirmwareRevision;
                    updatedElement.DetailsSource = lanElement.DetailsSource;
                    mEngine.Verify(updatedElement);

                    if (mLogger != null && _verbose)
                    {
                        mLogger.LogInformation(
                            string.Format(
                                "Add {0}, PID {1} via RequestVerify.",
                                updatedElement.VisaName,
                                updatedElement.PersistentId
                                )
                            );
                    }
                }
            }
            
            // The device discovered need to be verified after the predefined device. So verify the discovered mdns device last.
            mEngine.Verify(elem);

            if (mLogger != null && _verbose)
            {
                mLogger.LogInformation(
                    string.Format(
                        "Add {0}, {1}, protocol {2} , PID {3} via RequestVerify.",
                        record.HostName,
                        record.IpAddress,
                        record.ServiceType,
                        elem.PersistentId
                        )
                    );
            }
        }

        /// <summary>
        /// This mirrors RequestAddMdnsRecord. An HTTP service is re-sent to discovery marked
        /// deleted. For other services, each device at the same LAN location is sent to the engine
        /// as an update.
        /// </summary>
        public void RequestRemoveMdnsRecord(
            mDNSRecord record
            )
        {
            if (mEngine == null)
            {
                return;
            }

            if (record == null)
            {
                return;
            }

            ModelElement elem = null;
            if (record.ServiceType == LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP)
            {
                elem = EncodeMdnsRecord(record);
                // EncodeMdnsRecord already sets Deleted from !IsAdded, which is false for a
                // removal. This line sets it explicitly whatever the record says.
                elem.Deleted = true;
                mEngine.Discover(
                    new WorkItem(elem, WorkItemIntent.Discover)
                    );
                mLogger.LogInformation(
                    string.Format(
                        "Delete LXI for {0}, {1} via RequestDiscovery.",
                        record.HostName,
                        record.IpAddress)
                    );
                return;
            }
            
            var encodedElem = EncodeMdnsRecord(record);
            var lanElement = encodedElem as ModelDeviceTcpip;
            var matchingElems =
                _model.GetDevices()
                .Where(
                    (d) =>
                        d is ModelDeviceTcpip && ((ModelDeviceTcpip)d).IsEquivalentLanLocation(lanElement)
                    )
                .Select(
                    (d) => d as ModelDeviceTcpip
                    ).ToList();
            
            foreach (var existingElement in matchingElems)
            {
                var dataUpdate = (existingElement.Clone() as ModelDeviceTcpip);
                // The device no longer has mDNS as its details source, whether it is kept or
                // removed.
                dataUpdate.DetailsSource = ModelDeviceTcpip.DetailsSourceNone;
                // A manually defined device is kept but marked failed with a reason. A device
                // known only through discovery is marked deleted instead.
                if (dataUpdate.StaticallyDefined)
                {
                    dataUpdate.Failed = true;
                    dataUpdate.FailedReason = "LXI Mdns detected disconnect of manually defined device.";
                    dataUpdate.Manufacturer = lanElement.Manufacturer;
                    dataUpdate.ModelNumber = lanElement.ModelNumber;
                    dataUpdate.SerialNumber = lanElement.SerialNumber;
                    dataUpdate.FirmwareRevision = lanElement.FirmwareRevision;
                }
                else
                {
                    dataUpdate.Deleted = true;
                }

                mEngine.Update(
                    new WorkItem(dataUpdate, WorkItemIntent.Discover)
                    );
                if (mLogger != null && _verbose)
                {
                    mLogger.LogInformation(
                        string.Format(
                            "Delete/fail {0}, PID {1} via RequestDataUpdate.",
                            dataUpdate.VisaName,
                            dataUpdate.PersistentId
                            )
                        );
                }
            }
        }

        private void LxiMdnsAdaptor_LxiMdnsServiceChanged(
            object sender,
            LxiMdnsServiceChangedEventArgs args
            )
        {
            // An event is ignored when args or Service is null, or when both the host name and the
            // IP address are empty. One of them is needed to locate the device.
            if (args == null || args.Service == null || (
                String.IsNullOrEmpty(args.Service.HostName)
                && String.IsNullOrEmpty(args.Service.HostIpAddress))
                )
            {
                return;
            }

            string serviceName = args.Service.ServiceName;
            int adapterIndex = args.AdapterIndex;

            mDNSRecord record = mDNSRecord.CreateInstance(
                serviceName,
                args.Service.HostName
                );

            // An IP address is copied only when it parses as legal. Otherwise the record keeps
            // whatever CreateInstance left in it.
            if (ConnectionExpert.Native.IPAddressEX.IsLegalIPAddress(args.Service.HostIpAddress))
            {
                record.IpAddress = args.Service.HostIpAddress;
            }

            GetTextRecordInfo(args, record);

            record.ServiceType = args.Service.ServiceType;
            record.AdapterIndex = adapterIndex;
            // The port goes into the field that matches the service type. VXI-11 and unlisted
            // types set no port here, and EncodeMdnsRecord gives VXI-11 port 0.
            switch (args.Service.ServiceType)
            {
                case LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP:
                case LxiMdnsServiceType.Lxi_Web_Service:
                    record.PortHttp = args.Service.Port;
                    break;
                case LxiMdnsServiceType.IvI_Lxi_ScpiRaw:
                    record.PortScpiRaw = args.Service.Port;
                    break;
                case LxiMdnsServiceType.IvI_Lxi_HiSlip:
                    record.PortHiSlip = args.Service.Port;
                    break;
            }
            record.IsAdded = args.Added;

            // Through the aggregator, the record is processed later on the handler thread. On the
            // other path, it is processed immediately on the thread that raised the browser event.
            if (_enableMdnsAggregator)
            {
                _mdnsAggregator.AddRecord(record);
            }
            else
            {
                if (args.Added)
                {
                    RequestAddMdnsRecord(record);
                }
                else
                {
                    RequestRemoveMdnsRecord(record);
                }
            }
            
            return;
        }

        /// <summary>
        /// Not all LXI devices advertise all information in text recordes. This information should be backfilled from the Device specific web services.
        /// </summary>
        private static void GetTextRecordInfo(LxiMdnsServiceChangedEventArgs args, mDNSRecord record)
        {

            if (args.Service.TxtFields != null)
            {
                foreach (LxiMdnsTxtField txtField in args.Service.TxtFields)
                {
                    // TXT keys are compared in lower case, so "Model" and "MODEL" both fill Model.
                    // Unknown keys are skipped, and if a key repeats, the last value wins.
                    switch (txtField.Name.ToLower())
                    {
                        case "manufacturer":
                            record.Manufacturer = txtField.Value;
                            break;
                        case "model":
                            record.Model = txtField.Value;
                            break;
                        case "serialnumber":
                            record.SerialNumber = txtField.Value;
                            break;
                        case "firmwareversion":
                            record.FirmwareVersion = txtField.Value;
                            break;
                        case "txtvers":
                            record.Txtvers = txtField.Value;
                            break;
                        case "path":
                            record.HttpPath = txtField.Value;
                            break;

                    }
                }

            }
        }

        /// <summary>
        /// The element is built only from the record, plus the default TCPIP interface as its
        /// parent. For example, host "scope.local." becomes "scope.local".
        /// </summary>
        protected ModelElement EncodeMdnsRecord(mDNSRecord record)
        {
            var elem =
                new ModelDeviceTcpip
                    {
                        HostName = record.HostName
                    };

            // Workaround for ISSUE-2363: remove terminating periods.
            if (elem.HostName.EndsWith(".", StringComparison.InvariantCulture))
            {
                elem.HostName = elem.HostName.Substring(0, elem.HostName.Length - 1);
            }

            elem.Manufacturer = record.Manufacturer;
            // This value is replaced on the following statement by the reconstructed model number.
            elem.ModelNumber = record.Model;

            // Work around for ISSUE-2593: reconstruct 'E36' model numbers.
            elem.ModelNumber = 
                ConnectionExpert.Framework.InstrumentIdHelper.ReconstructMdnsModel(
                    record.Model
                    );

            elem.SerialNumber = record.SerialNumber;
            elem.FirmwareRevision = record.FirmwareVersion;

            // The element is marked as coming from mDNS, both in IsMdnsVerified and in
            // DetailsSource. RequestRemoveMdnsRecord later resets DetailsSource on matching
            // devices.
            elem.IsMdnsVerified = true;
            elem.AgentName = IoAgentModuleTcpip.GetAgentId();
            elem.Description = record.ServiceName;
            elem.AdapterIndex = record.AdapterIndex;
            elem.DetailsSource = ModelDeviceTcpip.DetailsSourceMdns;


            elem.IpAddressString = record.IpAddress;
            elem.Protocol = record.ServiceType.ToString();

            // Each service type gets its own port and remote name. ScpiRaw uses its raw port and
            // no remote name. VXI-11 uses port 0 with "inst0", and HiSLIP uses its port with
            // "hislip0". HTTP types set only the port, and any other type leaves both unset.
            switch (record.ServiceType)
            {
                case LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP:
                case LxiMdnsServiceType.Lxi_Web_Service:
                    {
                        elem.Port = record.PortHttp;
                        break;
                    }
                case LxiMdnsServiceType.IvI_Lxi_ScpiRaw:
                    {
                        elem.Port = record.PortScpiRaw;
                        elem.RemoteName = string.Empty;
                        break;
                    }
                case LxiMdnsServiceType.IvI_Lxi_Vxi11:
                    {
                        elem.Port = 0;
                        elem.RemoteName = "inst0"; // Com/LAN-108.
                        break;
                    }
                case LxiMdnsServiceType.IvI_Lxi_HiSlip:
                    {
                        elem.Port = record.PortHiSlip;
                        elem.RemoteName = "hislip0";
                        break;
                    }
            }

            // A removal announcement gives an element that is both deleted and failed, while an
            // addition gives neither.
            elem.Deleted = !record.IsAdded;
            elem.Failed = !record.IsAdded;

            // The interface is looked up again on every encode, so a change to the repository's
            // interfaces is picked up. With no interface, Parent is null and ParentId is empty.
            GetDefaultInterface();
            elem.Parent = _interface;
            elem.ParentId = _interface == null ? string.Empty : _interface.PersistentId;

            return elem;
        }

        /// <summary>
        /// The aggregator is cleared before subscribing, so records queued under an earlier
        /// subscription are dropped. The monitored services are HiSLIP, VXI-11, Instrument Control
        /// HTTP and SCPI raw, combined as flags.
        /// </summary>
        public virtual void StartMdns()
        {
            GetDefaultInterface();
            if (_interface != null)
            {
                mLogger.LogInformation(string.Format("AutoDiscoverDevices {0} (controls active mDNS watching).", _interface.AutoDiscoverDevices));
            }
            _mdnsAggregator.Clear();
            LxiMdnsBrowser.ConfigureServiceMonitoring(
               0, 
               new byte[0], 
               LxiMdnsServiceType.IvI_Lxi_HiSlip | LxiMdnsServiceType.IvI_Lxi_Vxi11 | LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP | LxiMdnsServiceType.IvI_Lxi_ScpiRaw
               );

            // The handler is added with +=, so each StartMdns call without a StopMdns in between
            // adds one more subscription.
            LxiMdnsBrowser.LxiMdnsServiceChanged += LxiMdnsAdaptor_LxiMdnsServiceChanged;
            mLogger.LogInformation("StartMdns is called *****");
        }

        public virtual void StopMdns()
        {
           LxiMdnsBrowser.LxiMdnsServiceChanged -= LxiMdnsAdaptor_LxiMdnsServiceChanged;
           mLogger.LogInformation("StopMdns is called *****");
        }


        /// <summary>
        /// Polls every 200 ms for as long as s_monitoring is true. The starting value is read
        /// before the loop, so a setting that is already on causes no second StartMdns call. If the
        /// interface goes missing, the last known value is kept, so mDNS is not switched.
        /// </summary>
        private void WatchAutoDiscoverDevices()
        {
            GetDefaultInterface();
            bool autoDiscover = _interface != null && _interface.AutoDiscoverDevices;

            while (s_monitoring)
            {
                GetDefaultInterface();
                var current_auto_discover = _interface != null ? _interface.AutoDiscoverDevices : autoDiscover;
                if (autoDiscover != current_auto_discover)
                {
                    autoDiscover = current_auto_discover;
                    if (current_auto_discover)
                    {
                        StartMdns();
                        mLogger.LogInformation("AutoDiscoverDevices switched on: Starting mDNS.");
                    }
                    else
                    {
                        StopMdns();
                        mLogger.LogInformation("AutoDiscoverDevices switched off: Stopping mDNS.");
                    }
                }
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>
        /// An interface whose VISA name matches "TCPIP0" is preferred. Otherwise, the first whose
        /// name starts with "TCPIP", ignoring case, is used. For example, with TCPIP1 and TCPIP0
        /// present, TCPIP0 is chosen. If the first match is not a ModelInterfaceTcpip, the as-cast
        /// leaves _interface null.
        /// </summary>
        private void GetDefaultInterface()
        {
            _interface = 
                _model.GetInterfaces()
                    .Where((i) => i.VisaNameMatches("TCPIP0")).ToArray()
                    .FirstOrDefault() as ModelInterfaceTcpip;
            if (_interface == null)
            {
                _interface =
                    _model.GetInterfaces()
                        .Where((i) => i.VisaName.StartsWith("TCPIP", StringComparison.InvariantCultureIgnoreCase)).ToArray()
                        .FirstOrDefault() as ModelInterfaceTcpip;
            }
        }

        /// <summary>
        /// Returns true once no statically defined TCPIP device is left unverified. Otherwise it
        /// gives up after 30000 ms, which is 150 waits of 200 ms, or earlier when monitoring is
        /// stopped. It must be called while holding s_eventLockObject, because Monitor.Wait needs
        /// that lock.
        /// </summary>
        private bool WaitForStaticDeviceVerificationSuccess()
        {
            // Wait 30 seconds, or until verification events for all static devices have been received.
            int totalTme = 0;
            int totalTimeAllowed = 30000;
            mLogger.LogInformation("Starting wait for static LAN devices to verify.");

            do
            {
                List<ModelDeviceTcpip> unverifiedDevices =
                    _model.GetDevices().Where(
                        (d) => d is ModelDeviceTcpip
                               && ((ModelDeviceTcpip)d).StaticallyDefined
                               && ((ModelDeviceTcpip)d).Verified == false
                        )
                        .Select(
                            (d) => d as ModelDeviceTcpip
                            ).ToList();

                // Wait for 'All Static Devices Verified' message.
                if (unverifiedDevices != null && unverifiedDevices.Count > 0)
                {
                    // The wait returns early if the lock is pulsed. The 200 ms is still added in
                    // that case, so the time limit counts loop passes rather than elapsed time.
                    System.Threading.Monitor.Wait(s_eventLockObject, 200);
                    totalTme += 200;
                    unverifiedDevices.Clear();
                }
                else
                {
                    mLogger.LogInformation("All static LAN devices verified.");
                    return true;
                }
            } while (totalTme < totalTimeAllowed && s_monitoring);

            mLogger.LogInformation("Giving up; some static LAN devices unverified.");
            return false; // Timeout
        }

        /// <summary>
        /// Disposing stops the shared monitoring. Because the flag and lock are static, this also
        /// stops monitoring started by another instance.
        /// </summary>
        public void Dispose()
        {
            StopMonitoringMdnsEvents();
        }

        private ModelInterfaceTcpip _interface;
        private IInstrumentDiscoveryEngine mEngine;
        private readonly ILogger mLogger;
        private readonly IInstrumentRepository _model;
        private bool _verbose;

        private MdnsAggregator _mdnsAggregator;
        private System.Threading.ManualResetEvent _mdnsHandleRequest;
    }
}
