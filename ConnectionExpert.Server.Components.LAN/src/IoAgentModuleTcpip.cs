/*
 * Provides the LAN (VISA TCPIP) agent: it registers one instance under a single agent id for
 * discovery, verification, manual add and edit, persistence and background monitoring, and
 * converts interfaces and instruments between model elements and name-value records. Discovery
 * scans TCPIP interfaces through the hardware config DLL and re-emits clones of their known
 * children, localhost devices and VXI-11 responders, or it expands an mDNS LXI HTTP announcement
 * into one device per LXI address string. Verification clones the element and picks an LXI lookup,
 * a socket or VISA *IDN? query, a web-page probe or a ping from the device's DetailsSource, then
 * copies data from equivalent repository devices. A static bag of VISA names, shared by all
 * instances, delays a second verification of the same resource for about a second.
 */
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Keysight.GartaLin.Connectivity.MdnsBrowser;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using ConnectionExpert.Native;
using ConnectionExpert.Server.Components.IO;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;

namespace ConnectionExpert.Server.Components.LAN
{
    /// <summary>
    /// An IO agent that handles Visa type 'tcpip'
    /// </summary>
    public class IoAgentModuleTcpip : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy,
        IManuallyVerifyStrategy, IInterfaceAddEditStrategy, IInterfaceAgent, IManuallyAdd, IDiscoveryBackgroundProcess
    {
        /// <summary>
        /// we also handled "Instrument" which has been deprecated
        /// </summary>
        private readonly String _handledInterfaceTypeName = typeof (ModelInterfaceTcpip).Name;

        /// <summary>
        /// we also handled "Device"  which has been deprecated
        /// </summary>
        private readonly String _handledDeviceTypeName = typeof (ModelDeviceTcpip).Name;

        /// <summary>
        /// Collection that Initialize registers this instance and the HwConfigTcpip config DLL
        /// into, each under the agent id.
        /// </summary>
        private readonly IServiceCollection mServices;
        /// <summary>
        /// Used to resolve the config DLL, the watchers, the configuration, the LXI provider and
        /// the remote VISA client when they are needed.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;
        private readonly ILogger mLogger;
        /// <summary>
        /// Gates the extra log lines written when verification ends and when same-IP devices are
        /// queued; nothing in this class sets it to true.
        /// </summary>
        private bool _verbose = false;
        /// <summary>
        /// Resolved in Initialize and may stay null. Each LXI query sets its Timeout to 3000 ms and
        /// puts the previous value back after the call returns.
        /// </summary>
        private ILxiInfo _lxiInfo;

        /// <summary>
        /// Holds the VISA names of TCPIP devices whose verification is running, shared by every
        /// instance. A bag allows duplicates, so RemoveFromVerifyList removes one occurrence per
        /// call.
        /// </summary>
        private static ConcurrentBag<string> mVerifyList = new ConcurrentBag<string>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="services">services into which to register</param>
        /// <param name="serviceProvider">provider to retrieve needed services</param>
        /// <param name="loggerFactory">used to create agent specific loggers</param>
        public IoAgentModuleTcpip(IServiceCollection services, IServiceProvider serviceProvider,
            ILoggerFactory loggerFactory)
        {
            // Both the registry and the provider are used later without further null checks, so a
            // null is rejected here.
            if (services == null)
            {
                throw new ArgumentNullException(nameof(services));
            }

            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }

            mServiceProvider = serviceProvider;
            mServices = services;
            // The logger is used without null checks in most methods, so later logging assumes
            // this call returned a logger.
            mLogger = loggerFactory.CreateLogger<IoAgentModuleTcpip>();
            SynchronousIoMode = false;
            AsynchronousIoTimeoutMilliseconds = 10000; //not honored for sicl but needed for Remote agent
        }

        /// <summary> 
        /// Gets the Agent ID which can be used to index into AgentDictionary. 
        /// </summary> 
        /// <returns>String representing the agent ID</returns> 
        public static String GetAgentId()
        {
            // The same string is the key for every registration in Initialize, the AgentName
            // returned to the framework, the service key passed to GetService<IConfigDll>, and the
            // agent value that CanReconstitute compares.
            return "IoAgentTcpip";
        }

        /// <summary>
        /// provides the agent specific driver name
        /// </summary>
        /// <returns></returns>
        public static String GetTulipDriverName()
        {
            // ReconstituteInterface writes this value into TulipDriverName, and CanReconstitute
            // accepts it, or the older "agtlan", as an interface record type.
            return "iotlan";
        }

        /// <summary>
        /// provides the agent specific VISA interface type
        /// </summary>
        /// <returns></returns>
        public static String GetVisaIntfTypeString()
        {
            // Mapped through VisaInfo so the TCPIP type string stays consistent with the other
            // VISA interface types.
            return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.Tcpip);
        }

        public static Boolean GetEnableExportDefault()
        {
            return true; //Tulip config dll overrides the generic mecho agent
        }

        public static int GetAutoConfigPriority()
        {
            return 600; //Tulip config dll overrides the generic mecho agent AutoConfigPriority which is 10
        }

        #region IoAgentModuleTcpip specific

        /// <summary>
        /// Do not honor the asynchronous io timeout for 
        /// job completion - indicate whether should wait 
        /// for completion or not
        /// </summary>
        public bool SynchronousIoMode { set; get; }

        /// <summary> 
        /// Indicates the time in ms after which the event listening thread 
        /// waiting for job completion should timeout. 
        /// </summary> 
        public int AsynchronousIoTimeoutMilliseconds { set; get; }
        
        #endregion

        #region IoAgent

        /// <summary> 
        /// Gets the Agent ID which can be used to index into AgentDictionary. 
        /// </summary> 
        /// <returns>String representing the agent ID</returns> 
        public override string AgentId
        {
            // Returns the same value as AgentName, so the framework sees one identity for this
            // agent.
            get { return GetAgentId(); }
        }

        /// <summary>
        /// Declared in IoAgentBase
        /// Indicate when in the discovery stage I do my thing, so the configuration (dll, module) can do their thing
        /// </summary>
        public override DiscoveryStage Stage
        {
            // Places this agent in the remote discovery stage, so configuration modules tied to
            // that stage run alongside it.
            get { return KnownDiscoveryStages.DiscoveryRemote; }
        }

        /// <summary>
        /// handles registration of the instance and interfaces into the servce collection
        /// also handles other agent specific things during start up
        /// </summary>
        public override void Initialize()
        {
            // The DLL is registered under AgentId and later fetched with
            // GetService<IConfigDll>(AgentName); both return GetAgentId(), so the keys match.
            mServices.TryAddEnumerable<IConfigDll, HwConfigTcpip>(AgentId);
            // Each strategy interface is registered to this one object, so all roles share the
            // same fields, including _lxiInfo and the static verify list.
            mServices.TryRegisterInstance<IIoAgent>(AgentId, this);
            mServices.TryRegisterInstance<IDiscoveryStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IInterfaceAgent>(AgentId, this);
            mServices.TryRegisterInstance<IVerifyStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IManuallyVerifyStrategy>(AgentId, this);
            mServices.TryRegisterInstance<IManuallyAdd>(AgentId, this);
            mServices.TryRegisterInstance<IDiscoveryBackgroundProcess>(AgentId, this);
            mServices.TryRegisterInstance<IInterfaceAddEditStrategy>(AgentId, this);
            // Resolved after registration, so the provider must already be in the service provider
            // when Initialize runs. A null leaves LXI checks failing or skipped.
            _lxiInfo = mServiceProvider.GetService<ILxiInfo>();
        }

        #endregion

        #region IDiscoveryStrategy

        /// <summary>
        /// 
        /// </summary>
        /// <param name="discoveryRoot"></param>
        /// <param name="model">The known instruments in a model from an Collector</param>
        /// <returns></returns>
        public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot,
            IInstrumentRepository model)
        {
            // Only logs. The name falls back to the PersistentId when ToString gives an empty
            // value.
            if (mLogger != null && discoveryRoot != null)
            {
                string name = discoveryRoot.ToString(); //may have had this set, else visaAddress or use PID
                if (String.IsNullOrEmpty(name))
                {
                    name = discoveryRoot.PersistentId;
                }
                string infoMsg = $"Begin discovery of '{name}'";
                mLogger.LogInformation(infoMsg);
            }

            // Result list returned to the caller. Order matters: a deleted clone of an old record
            // is placed before the element that replaces it.
            var items = new List<ModelElement>();

            // A device root is handled on its own and never reaches the config DLL scan below.
            if (discoveryRoot is ModelDeviceTcpip)
            {
                var disco = discoveryRoot as ModelDeviceTcpip;
                // Only mDNS-sourced devices announcing the LXI HTTP service are expanded. Either
                // branch returns without adding the root device itself.
                if (disco != null && disco.DetailsSource.Equals(ModelDeviceTcpip.DetailsSourceMdns, StringComparison.InvariantCulture))
                {
                    // A live announcement is replaced by the devices in its LXI identification
                    // data. A withdrawn one marks every repository device with the same IP address
                    // for deletion or failure.
                    if (LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP.ToString().Equals(disco.Protocol, StringComparison.InvariantCulture))
                    {
                        if (discoveryRoot.Deleted == false)
                        {
                            AddLxiInformationDevices(disco, items);
                        }
                        else
                        {
                            //when searching the local instrument repository, see if there
                            //is other LXI-MDNS type instruments with the same IP address and queue
                            //them for deletion. only add this if we have at least one instance of 
                            //a discovered LXI MDNS instrument
                            QueueDeleteOfSameIPAddressDevices(disco, discoveryRoot.Deleted, model, items);
                        }
                        return items;
                    }
                }

                // For a static device whose stored version differs, a deleted clone of the stored
                // record is emitted first, so the old entry is removed before the root is added
                // back.
                if (discoveryRoot.StaticallyDefined == true)
                {
                    var existingDevice = model.FindById(discoveryRoot.PersistentId) as ModelDeviceTcpip;
                    if (existingDevice != null && existingDevice.IsEquivalent(discoveryRoot) == false)
                    {
                        var delete = existingDevice.Clone();
                        delete.Deleted = true;
                        items.Add(delete);
                    }
                }

                // Every device root that is not an mDNS HTTP announcement is returned, with an
                // optional delete of its old record placed ahead of it.
                items.Add(discoveryRoot);
                return items;
            }

            // A null or non-TCPIP root makes the DLL scan every TCPIP interface in the repository
            // instead of one interface.
            var interfc = discoveryRoot as ModelInterfaceTcpip;
            // With no DLL registered, an interface or null root produces an empty list.
            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null)
            {
                // The DLL is initialized once and shared by every interface scanned in this call,
                // then uninitialized afterwards.
                hw.InitializeDll();
                if (interfc != null)
                {
                    InterfaceDoDiscovery(hw, interfc, model, items);
                }
                else
                {
                    var tcpipInterfaces = model.GetInterfacesOfVisaType(VisaInterfaceType.Tcpip);
                    foreach (ModelElement i in tcpipInterfaces)
                    {
                        InterfaceDoDiscovery(hw, i, model, items);
                    }
                }
                hw.UninitializeDll();
            }

            return items;
        }

        /// <summary>
        /// Clones the interface before reporting it, so the repository's copy is never changed by
        /// discovery.
        /// </summary>
        private void InterfaceDoDiscovery(IConfigDll hw,
            ModelElement modelInterface, IInstrumentRepository model,
            List<ModelElement> list)
        {
            var ic = modelInterface as ModelInterfaceTcpip;
            if (ic != null)
            {
                var theInterface = (ModelInterfaceTcpip)ic.Clone();
                // A present interface is re-emitted with its device set. A missing one is emitted
                // as deleted, together with a deleted clone of each child device.
                if (InterfaceIsPresent(hw, theInterface) == true)
                {
                    list.Add(theInterface);
                    // The original interface, not the clone, is passed on, so the add/edit and
                    // auto-discovery flags read later come from the repository instance, and
                    // localhost devices are parented to it.
                    FindAndUpdateDevices(hw, list, ic, model);
                }
                else
                {
                    mLogger.LogInformation($"{modelInterface} interface is not present.");

                    theInterface.Deleted = true;
                    list.Add(theInterface);

                    var children = model.GetChildren(modelInterface);
                    foreach (var device in children)
                    {
                        // Every child of a missing interface is cast to a TCPIP device and marked
                        // deleted, so none survives the disappearance of its interface.
                        var dv = (ModelDeviceTcpip)device.Clone();
                        dv.Deleted = true;
                        list.Add(dv);
                    }
                }
            }
        }

        private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list,
            ModelInterface interfaceElement, IInstrumentRepository model)
        {
            // Returning on any null input leaves the list unchanged rather than half-filled.
            if (hw == null || list == null || interfaceElement == null || model == null)
            {
                return;
            }

            // Localhost devices, VXI-11 responders and the mDNS rescan apply only to the TCPIP0
            // controller interface. Other interfaces only get their existing children re-added.
            if (interfaceElement.VisaName.Equals("TCPIP0",
                StringComparison.InvariantCultureIgnoreCase))
            {
                var hwLocalhostConfig = mServiceProvider.GetService<IDeviceIoConfig>();
                if (hwLocalhostConfig != null)
                {
                    List<ModelDevice> localhostDevices =
                        hwLocalhostConfig.GetLocalhostDevices();
                    if (localhostDevices != null)
                    {
                        foreach (
                            var ld in localhostDevices)
                        {
                            // Localhost devices are re-parented to this interface and take its
                            // PersistentId as ParentId before being added.
                            ld.Parent = interfaceElement;
                            ld.ParentId = interfaceElement.PersistentId;
                        }
                        list.AddRange(localhostDevices);
                    }
                }

                // VXI-11 responders are collected outside interface add/edit, or during it when
                // auto-discovery is on but polling is off. Example: add/edit with
                // AutoDiscoverDevices true and AutoPollForDevices false still scans; add/edit with
                // both true does not.
                if (!((interfaceElement as ModelInterfaceTcpip).IsRunningInterfaceAddEdit) ||
                    (interfaceElement.AutoDiscoverDevices && !interfaceElement.AutoPollForDevices))
                {
                    var vxi11Watcher = mServiceProvider.GetService<Vxi11Watcher>();
                    if (vxi11Watcher != null)
                    {
                        var vxiInfo = vxi11Watcher.GetNewResponderInstruments(interfaceElement);
                        list.AddRange(vxiInfo);
                    }
                }


                // With auto-discovery off and outside add/edit, mDNS runs for 5000 ms on a
                // background task. This call returns at once, so any new announcements arrive
                // through the watcher and not in this list.
                if (interfaceElement.AutoDiscoverDevices == false &&
                    !((interfaceElement as ModelInterfaceTcpip).IsRunningInterfaceAddEdit))
                {
                    StartMdnsForAWhile(5000);
                }
            }
            // Clones of every repository child are appended last, after any localhost and VXI-11
            // entries.
            foreach (
                var device in model.GetChildren(interfaceElement))
            {
                list.Add(device.Clone());
            }
        }

        private bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
        {
            bool result = false;

            // Statically defined interfaces count as present without asking the DLL.
            if (modelInterface.StaticallyDefined)
            {
                return true;
            }

            // Otherwise any available DLL interface with the same AgentName that is also a TCPIP
            // interface counts, and the first match ends the loop.
            var interfaces = hw.GetAvailableInterfaces();
            var tcpipIntf = modelInterface as ModelInterfaceTcpip;
            foreach (
                    var intf in interfaces)
            {
                if (modelInterface.AgentName == intf.AgentName &&
                    intf is ModelInterfaceTcpip && tcpipIntf != null)
                {
                    result = true;
                    break; //for each
                }
            }
            return result;
        }

        #endregion

        #region IInterfaceAgent

        /// <summary>
        /// May be used for logging and identifying this agent
        /// </summary>
        public string AgentName
        {
            // Matches AgentId, which is the key used for the IConfigDll registration and lookups.
            get { return GetAgentId(); }
        }

        /// <summary>
        /// Indicates what VISA interface this module handles.
        /// GPIB, TCPIP, USB, RS232, etc.
        /// </summary>
        public String VisaIntfaceType
        {
            get { return GetVisaIntfTypeString(); }
        }

        /// <summary>
        /// Returns true if new interfaces handled by this
        /// module should default to being exported to VISA
        /// </summary>
        public Boolean EnableExportDefault
        {
            get { return GetEnableExportDefault(); }
        }

        /// <summary>
        /// Used to set priority when this is agent is
        /// called to attempt autoconfiguration of interfaces
        /// </summary>
        public Int32 AutoConfigurePriority
        {
            get { return GetAutoConfigPriority(); }
        }

        /// <summary>
        /// Returns true if this agent module knows how to reconstitute a given type
        /// of hardware component from its serialized name-value pair representation
        /// </summary>
        /// <param name="raw">The name-value pairs to be reconstituted</param>
        /// <returns>true if this agent module knows how to reconstitute the hardware comnponent type</returns>
        public Boolean CanReconstitute(InterfaceDataRecord raw)
        {
            // The interface type is read from the "Interface" key, which holds a driver name
            // rather than a class name.
            var raw_type = raw.GetString("Interface");
            var raw_agent = raw.GetString("AgentName");
            // Records with an empty AgentName are claimed by this agent. Example: Interface
            // "agtlan" with AgentName "" returns true.
            if (raw_agent == string.Empty)
            {
                raw_agent = AgentId;
            }

            var canReconstitute = false;
            if (raw_agent == AgentId)
            {
                if (raw_type == GetTulipDriverName() || raw_type == "agtlan")
                {
                    canReconstitute = true;
                }
            }

            return canReconstitute;
        }

        /// <summary>
        /// Returns true if this agent module knows how to reconstitute a given type
        /// of hardware component from its serialized name-value pair representation
        /// </summary>
        /// <param name="raw">The name-value pairs to be reconstituted</param>
        /// <returns>true if this agent module knows how to reconstitute the hardware comnponent type</returns>
        public Boolean CanReconstitute(DeviceDataRecord raw)
        {
            // Device records have no empty-agent fallback. AgentName must equal the agent id
            // exactly.
            var raw_type = raw.GetString("RecordType");
            var agent = raw.GetString("AgentName");
            var raw_address = raw.GetString("VisaAddress").ToUpper();

            var canReconstitute = false;
            if (agent == AgentId)
            {
                // Accepts the current TCPIP device type name and the legacy "Instrument" type. Any
                // address containing VISAINTFRSRC, compared after upper-casing, is refused.
                if (raw_type == _handledDeviceTypeName || raw_type == "Instrument")
                {
                    if (!raw_address.Contains("VISAINTFRSRC"))
                    {
                        canReconstitute = true;
                    }
                }
            }

            return canReconstitute;
        }

        /// <summary>
        /// Reconstitutes a hardware configuration element - an Interface to a bus type
        /// </summary>
        /// <param name="raw">The name-value pairs to be reconstituted</param>
        /// <returns>the reconstituted hardware component</returns>
        public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
        {
            if (raw == null)
            {
                return null;
            }
            // Records claimed by another agent or driver yield null, so callers can try other
            // agents.
            var canReconstitute = CanReconstitute(raw);
            if (!canReconstitute)
            {
                return null;
            }

            var intf = new ModelInterfaceTcpip();
            // The defaults of a fresh interface are saved before the common extraction, which may
            // overwrite them.
            var autoPoll = intf.AutoPollForDevices;
            var autoDisco = intf.AutoDiscoverDevices;
            
            ExtractCommonInterfacePropertiesFromNVPairs(raw, intf);
            intf.TulipDriverName = GetTulipDriverName();
            // The saved defaults are restored when the record has no AutoPollForDevices key or
            // does carry VISAAutoConfigDriver, so such records use built-in discovery settings.
            if (!raw.Properties.ContainsKey("AutoPollForDevices") || raw.Properties.ContainsKey("VISAAutoConfigDriver"))
            {
                intf.AutoDiscoverDevices = autoDisco;
                intf.AutoPollForDevices = autoPoll;
            }
            intf.ConnectTimeoutMs = raw.GetInt("ConnectTimeoutMs");
            intf.LanDelta = raw.GetInt("lan_delta"); //deprecated
            // LanDeltaMs falls back to the deprecated seconds value times 1000. Example: lan_delta
            // "5" with no LanDeltaMs key gives 5000.
            intf.LanDeltaMs = raw.GetInt("LanDeltaMs", intf.LanDelta * 1000);
            intf.SiclInfinity = raw.GetInt("sicl_infinity");
            intf.LanProtocol = raw.GetString("lanProtocol");
            intf.BusAddress = raw.GetInt("BusAddr");
            intf.LogErrors = raw.GetBool("log_errors");
            intf.Sigio = raw.GetInt("sigio");
            intf.Slot = raw.GetInt("Slot");
            intf.TcpPortmapRequest = raw.GetBool("TcpPortmapRequest");
            // Cleared after every setter has run, so the reconstituted interface starts without
            // pending changes.
            intf.Dirty = false;

            return intf;
        }

        /// <summary>
        /// Reconstitutes a hardware configuration element - a Device on a bus
        /// </summary>
        /// <param name="raw">The name-value pairs to be reconstituted</param>
        /// <returns>the reconstituted hardware component</returns>
        public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
        {
            // Null is returned for records another agent owns.
            if (!CanReconstitute(raw))
            {
                return null;
            }

            var device = new ModelDeviceTcpip();

            ExtractCommonDevicePropertiesFromNVPairs(raw, device);
            // Two record layouts are accepted: one with a non-empty Prefix is decoded from its
            // VISA address and HostName/IPAddress keys, and any other is read from the Tcpip* keys
            // that CreateDeviceRepresentation writes.
            if (raw.GetString("Prefix") != string.Empty)
            {
                device.HostName = raw.GetString("HostName");
                device.IpAddressString = raw.GetString("IPAddress");

                var idnType = raw.GetString("IdnIdentificationType");
                if (device.AutoIdentify && (!String.IsNullOrEmpty(idnType)) && (!idnType.Equals("idn", StringComparison.InvariantCultureIgnoreCase)))
                {
                    // if the tcpip autoidentify with different identification type, for example socket input identification type
                    // we don't set for default idn
                    device.AutoIdentify = false;
                }

                // Parses the VISA address so its parameters can fill in host, protocol, port and
                // remote name.
                var visaInfo = new VisaInfo(raw.GetString("VisaAddress"), mLogger);
                var tcpIpHostName = raw.GetString("TcpipHostName");
                var tcpipIpAddress = raw.GetString("TcpipIpAddressString");
                if (string.IsNullOrEmpty(tcpIpHostName) && string.IsNullOrEmpty(tcpipIpAddress))
                {
                    var tokenString = visaInfo.GetStringParam(0);
                    if (Char.IsDigit(tokenString.ToCharArray()[0]))
                    {
                        device.IpAddressString = tokenString;
                    }
                    else
                    {
                        device.HostName = tokenString;
                    }
                }


                // A SOCKET resource takes its port from the second VISA parameter.
                if (visaInfo.ResourceClass == VisaResourceClass.socket)
                {
                    device.Protocol = LxiMdnsServiceType.LxiSocket.ToString();
                    device.Port = visaInfo.GetNumericParam(1);
                }
                else
                {
                    //see if it is hislip, else assume inst0
                    var instName = visaInfo.GetStringParam(1, string.Empty);
                    // HiSLIP names may carry ",port". The port is split off only when at least two
                    // characters follow the comma. Example: "hislip0,4881" gives name "hislip0"
                    // and port 4881; "hislip0,5" keeps the whole text as the name and port 4880.
                    if (instName.ToLower().Contains("hislip"))
                    {
                        string hislipDeviceName = instName;
                        int port = 4880;
                        int indexComma = instName.IndexOf(",");
                        if (indexComma > 0 && instName.Length > indexComma+2)
                        {
                            hislipDeviceName = instName.Substring(0, indexComma);
                            // TryParse sets port to 0 on failure, so the default is written back.
                            if (!int.TryParse(instName.Substring(indexComma + 1), out port))
                            {
                                port = 4880;
                            }
                        }

                        device.Protocol = LxiMdnsServiceType.LxiHislip.ToString();
                        device.Port = port;
                        device.RemoteName = hislipDeviceName;
                    }
                    else
                    {
                        // Any other instrument name is taken as VXI-11 and stored unchanged, even
                        // when it is empty.
                        device.Protocol = LxiMdnsServiceType.Vxi11.ToString();
                        device.RemoteName = instName;
                    }
                }
            }
            else
            {
                // Restores every field exactly as CreateDeviceRepresentation wrote it, without
                // parsing the VISA address.
                device.HostName = raw.GetString("TcpipHostName");
                device.IpAddressString = raw.GetString("TcpipIpAddressString");
                device.AdapterIndex = raw.GetInt("TcpipAdapterIndex");
                device.DetailsSource = raw.GetString("TcpipDetailsSource");
                device.ServerID = raw.GetString("TcpipServerID");
                device.HardwareServerKey = raw.GetString("TcpipHardwareKey");
                device.HardwareParentHashKey = raw.GetString("HardwareParentHashKey");
                device.Protocol = raw.GetString("TcpipProtocol");
                device.Port = raw.GetInt("TcpipPort");
                device.RemoteName = raw.GetString("TcpipRemoteName");
                device.IsAdvertiseAsDevice4HislipSoftware = raw.GetBool("IsAdvertiseAsDevice");
            }
            return device;
        }

        /// <summary>
        /// Returns the name-value pair representation of a hardware component
        /// </summary>
        /// <param name="intfc"></param>
        /// <returns></returns>
        public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
        {
            if (intfc == null)
            {
                return null;
            }

            // The record is keyed by the interface's PersistentId. The keys written below match
            // those ReconstituteInterface reads back.
            var state = new InterfaceDataRecord(intfc.PersistentId);

            if (intfc != null)
            {
                AddCommonInterfacePropertiesAsNVPairs(intfc, state);
                state.AddProperty("AgentName", AgentId);
                state.AddProperty("VisaIntfType", VisaIntfaceType);
            }

            var iLanI = intfc as ModelInterfaceTcpip;
            if (iLanI != null)
            {
                state.AddProperty("ConnectTimeoutMs", iLanI.ConnectTimeoutMs.ToString());
                // Both the deprecated seconds key and the milliseconds key are written, so readers
                // that know only lan_delta still get a value.
                state.AddProperty("lan_delta", iLanI.LanDelta.ToString()); // deprecated
                state.AddProperty("LanDeltaMs", iLanI.LanDeltaMs.ToString());
                state.AddProperty("sicl_infinity", iLanI.SiclInfinity.ToString());
                state.AddProperty("lanProtocol", iLanI.LanProtocol);
                state.AddProperty("BusAddr", iLanI.BusAddress.ToString());
                state.AddProperty("log_errors", iLanI.LogErrors.ToString());
                state.AddProperty("sigio", iLanI.Sigio.ToString());
                state.AddProperty("Slot", iLanI.Slot.ToString());
                state.AddProperty("TcpPortmapRequest", iLanI.TcpPortmapRequest.ToString());
            }
            return state;
        }

        /// <summary>
        /// Returns the name-value pair representation of a hardware component
        /// </summary>
        /// <param name="device">The hardware component to be converted</param>
        /// <returns>Name-value pair representation of the hardware component</returns>
        public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
        {
            if (device == null)
            {
                return null;
            }
            // Unlike interfaces, the device record is keyed by ParentId. A non-TCPIP device gives
            // a record with no properties added.
            var state = new DeviceDataRecord(device.ParentId);

            if (device is ModelDeviceTcpip)
            {
                AddCommonDevicePropertiesAsNVPairs(device, state);
                state.AddProperty("AgentName", AgentId);
                var iLanD = device as ModelDeviceTcpip;
                if (iLanD != null)
                {
                    // These Tcpip* keys are the ones read by the non-Prefix branch of
                    // ReconstituteDevice, so a round trip restores the device.
                    state.AddProperty("TcpipAdapterIndex", iLanD.AdapterIndex.ToString());
                    state.AddProperty("TcpipIpAddressString", iLanD.IpAddressString);
                    state.AddProperty("TcpipHostName", iLanD.HostName);
                    state.AddProperty("TcpipDetailsSource", iLanD.DetailsSource);
                    state.AddProperty("TcpipServerID", iLanD.ServerID);
                    state.AddProperty("TcpipHardwareKey", iLanD.HardwareServerKey);
                    state.AddProperty("HardwareParentHashKey", iLanD.HardwareParentHashKey);
                    state.AddProperty("IsAdvertiseAsDevice", iLanD.IsAdvertiseAsDevice4HislipSoftware.ToString());
                    state.AddProperty("TcpipProtocol", iLanD.Protocol);
                    state.AddProperty("TcpipPort", iLanD.Port.ToString());
                    state.AddProperty("TcpipRemoteName", iLanD.RemoteName);
                }
            }
            return state;
        }

        /// <summary>
        /// Performs an interface configuration auto discovery.  
        /// The agent is given the opportunity to find, create and append new intefaces to the configuration.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
        {
            // Every interface the DLL reports that has no equivalent in the repository is given
            // the same TCPIP0/lan identity, marked Dirty and returned.
            var configured = new List<ModelInterface>();
            foreach (var intf in GetUnconfiguredInterfaces(model))
            {
                ConfigureInterface(intf, "lan");
                configured.Add(intf);
            }
            mLogger.LogInformation($"returned count = {configured.Count}");
            if (configured.Count > 0)
            {
                foreach (var kvp in configured)
                {
                    mLogger.LogInformation($"interface {kvp}");
                }
            }

            return configured.ToArray();
        }

        /// <summary>
        /// Board id 30, VISA id TCPIP0 and the given SICL id are written in place. Export stays off
        /// until verification decides it.
        /// </summary>
        private void ConfigureInterface(ModelInterface unconfiguredInterface, string startingSiclId)
        {
            unconfiguredInterface.Dirty = true;
            unconfiguredInterface.LogicalUnit = "30"; //aka BoardId
            unconfiguredInterface.VisaInterfaceId = "TCPIP0";
            unconfiguredInterface.SiclInterfaceId = startingSiclId;
            unconfiguredInterface.Exported = false;
        }

        private IEnumerable<ModelInterface> GetUnconfiguredInterfaces(IInstrumentRepository model)
        {
            // An empty array is returned when there is no DLL or no repository.
            var result = new ModelInterface[] { };
            var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
            if (hw != null && model != null)
            {
                hw.InitializeDll();
                // ToArray runs the filter before UninitializeDll is called, so the DLL is still
                // initialized while its interfaces are compared.
                result = hw.GetAvailableInterfaces().Where(i => model.FindEquivalent(i) == null).ToArray();

                hw.UninitializeDll();
            }
            return result;
        }
        #endregion

        #region IVerifyStrategy

        /// <summary>
        /// Processes element verification.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="model">The known instruments in a model from an Collector</param>
        /// <returns></returns>
        public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // Up to 100 waits of 10 ms, so a verification of the same VISA name is awaited for
            // about one second before this one goes ahead anyway.
            var threshold = 100;
            var t = 0;

            if (element != null && element is ModelDeviceTcpip && !String.IsNullOrEmpty(element.VisaName))
            {
                // s#26627 Websecurity lost connection check - sometimes the verify process is called 2 times in parallel
                // with the same resource which results in an invalid result because it is not possible to connect twice
                // to same instrument (and thus this instrument appears as unreachable)

                while (mVerifyList.Contains(element.VisaName) && t < threshold)
                {
                    t ++;
                    Thread.Sleep(10);
                }

                if (t >= threshold)
                {
                    mLogger.LogInformation($"Verify result has potential conflict for {element.VisaName}");
                }

                // The name is added even after a timeout, so two entries for one name can exist at
                // once.
                mVerifyList.Add(element.VisaName);
            }

            // Runs the real verification on a copy. The caller's element is not changed by it.
            var verifiedElement = DoVerifyInternal(element, model);

            if (element != null && element is ModelDeviceTcpip && !String.IsNullOrEmpty(element.VisaName))
            {
                // Removes one occurrence of this name, leaving any entry added by a concurrent
                // verification.
                RemoveFromVerifyList(element.VisaName);
            }

            stopwatch.Stop();
            // After verification the SECURITY_LOST marker is cleared on the repository's own
            // instance, not on the returned copy.
            if (element != null && element is ModelDeviceTcpip && (element as ModelDeviceTcpip).WhatsHappening == WHATSHAPPENENUM.SECURITY_LOST)
            {
                var dbDevice = model.FindById(element.PersistentId);
                if (dbDevice != null && dbDevice is ModelDeviceTcpip)
                {
                    (dbDevice as ModelDeviceTcpip).WhatsHappening = WHATSHAPPENENUM.NONE;
                }
            }

            // Logs only verifications that took more than one second.
            if (mLogger != null && stopwatch.ElapsedMilliseconds > 1000)
            {
                mLogger.LogInformation($"Verify for {element.ToString()} took {stopwatch.ElapsedMilliseconds} mSec!!!");
            }
            return verifiedElement;
        }

        /// <summary>
        /// ConcurrentBag cannot remove a given item, so the bag is drained until the name is found
        /// and the drained items are put back. Example: removing B from {A, B, C} may take C, then
        /// B, re-add C, and leave A alone.
        /// </summary>
        private static void RemoveFromVerifyList(string name)
        {
            lock (mVerifyList)
            {
                var others = new List<string>();
                string item;
                while (mVerifyList.TryTake(out item))
                {
                    if (item == name)
                    {
                        break;
                    }
                    others.Add(item);
                }
                foreach (var other in others)
                {
                    mVerifyList.Add(other);
                }
            }
        }

        private ModelElement DoVerifyInternal(ModelElement element, IInstrumentRepository model)
        {
            if (element == null)
            {
                return null;
            }

            // Every outcome below is written to this verified clone. A later re-copy replaces it
            // with a fresh clone of the input element.
            var elementCopy = MakeCopy(element);
            if (elementCopy is ModelDeviceTcpip)
            {
                elementCopy.Deleted = element.Deleted;
                // A deleted device is returned as failed at once, skipping every network check.
                if (elementCopy.Deleted)
                {
                    elementCopy.Failed = true;
                    return elementCopy;
                }

                var device = elementCopy as ModelDeviceTcpip;
                // The parent is resolved from the repository so the TCPIP0 auto-discovery test
                // below can read its flags.
                if (device.Parent == null && device.ParentId.Length > 0)
                {
                    device.Parent = model.FindById(device.ParentId);
                }

                // An auto-discovered device under TCPIP0 while auto-discovery is off is reported
                // as deleted, unless a static TCPIP device with the same VISA name, compared
                // case-insensitively, exists.
                if (!device.StaticallyDefined && device.Parent != null
                     && ((device.Parent is ModelInterfaceTcpip) && (device.Parent as ModelInterfaceTcpip).VisaInterfaceId.Equals("TCPIP0", StringComparison.InvariantCultureIgnoreCase)
                     && ((device.Parent as ModelInterfaceTcpip).AutoDiscoverDevices == false)))
                {
                    var staticElement = model.GetDevices().Where(i => ((i as ModelDeviceTcpip) != null) && (i as ModelDeviceTcpip).StaticallyDefined && i.VisaName.Equals(device.VisaName, StringComparison.InvariantCultureIgnoreCase)).
                                                 Select(i => i as ModelDeviceTcpip).
                                                 FirstOrDefault();
                    if (staticElement == null)
                    {
                        mLogger.LogInformation($"*** Auto-discovery disabled, NOT update the auto-discovered instrument:{device.VisaName}");
                        elementCopy.Deleted = true;
                        return elementCopy;
                    }
                }

                // Security status is probed before the switch and saved, because the re-copies in
                // the Idn and Unknown branches would otherwise lose it.
                getSecurityModeByLxi(elementCopy);
                var currentSecurityStatus = ((ModelDeviceTcpip)elementCopy).SecurityStatus;

                DetailsSourceEnum detSourceValue;
                // Case-insensitive parse; any text that is not an enum name becomes Unknown.
                if (!Enum.TryParse(device.DetailsSource, true, out detSourceValue))
                {
                    detSourceValue = DetailsSourceEnum.Unknown;
                }
                switch (detSourceValue)
                {
                    case DetailsSourceEnum.DetailsIsLxi: VerifyByLxiInformation(elementCopy, device, _lxiInfo);
                        break;
                    // mDNS-only devices start out failed here. PropagateStaticAndMdnsData below
                    // can clear that from a non-failed mDNS twin.
                    case DetailsSourceEnum.MdnsDevice: elementCopy.Failed = true;
                        break;
                    case DetailsSourceEnum.Static:
                        // A static device with no verified equivalent is checked by a socket *IDN?
                        // query. If one exists, presence is checked only when *IDN? is allowed.
                        if (FindLanLocationEquivalentVerifiedElement(elementCopy, model) == null)
                        {
                            VerifyBySocketIdn(elementCopy, device);
                        }
                        else
                        {
                            if (device.AutoIdentify == true)
                            {
                                if (IsPresentInHw(device))
                                {
                                    elementCopy.Failed = false;
                                    elementCopy.FailedReason = string.Empty;
                                }
                                else
                                {
                                    elementCopy.Failed = true;
                                    elementCopy.FailedReason = "This device is not present.";
                                }
                            }
                            else
                            {
                                elementCopy.Failed = true;
                                elementCopy.FailedReason = "Unable to determine device identity. Try allowing *IDN query.";
                            }
                        }
                        break;
                    case DetailsSourceEnum.Idn:
                        var existingElement = FindLanLocationEquivalentVerifiedElement(elementCopy, model);
                        // With a verified equivalent and lost security, that equivalent's outcome
                        // is reused, with no traffic to the instrument.
                        if (existingElement != null && device.WhatsHappening == WHATSHAPPENENUM.SECURITY_LOST)
                        {
                            elementCopy.Failed = existingElement.Failed;
                            elementCopy.FailedReason = existingElement.FailedReason;
                        }
                        else if (existingElement == null && device.AutoIdentify == true)
                        {
                            elementCopy = MakeCopy(element); //do not save repeated *IDN? in case instrument is offline
                            (elementCopy as ModelDeviceTcpip).SecurityStatus = currentSecurityStatus;

                            // Socket protocol devices need the terminating character appended to
                            // *IDN?.
                            var useTermChar = device.Protocol.Equals(LxiMdnsServiceType.LxiSocket.ToString());
                            var deviceData = new DeviceIdentifyingData();
                            PerformIdnQuery(device.VisaName, deviceData, useTermChar);
                            ExtractIdentityInformation(elementCopy, deviceData);
 
                        }
                        else if (existingElement != null && device.AutoIdentify == true)
                        {
                            if (IsPresentInHw(device))
                            {
                                elementCopy.Failed = false;
                                elementCopy.FailedReason = string.Empty;
                            }
                            else
                            {
                                elementCopy.Failed = true;
                                elementCopy.FailedReason = "This device is not present.";
                            }
                        }
                        else
                        {
                            elementCopy.Failed = true;
                            elementCopy.FailedReason = "Unable to determine device identity. Try allowing *IDN query.";
                        }
                        break;
                    case DetailsSourceEnum.Unknown:
                        {
                            var needIDN = false;
                            // The LXI lookup is tried first. On success the source becomes the LXI
                            // XML, otherwise *IDN? is needed.
                            var result = VerifyByLxiInformation(elementCopy, device, _lxiInfo);
                            if (result)
                            {
                                (elementCopy as ModelDeviceTcpip).DetailsSource = ModelDeviceTcpip.DetailsSourceLxiXml;
                            }
                            else
                            {
                                needIDN = true;
                            }

                            if (device.VisaName.Contains("@"))
                            {
                                //even HiSLIP software could have the same INST name, so can't just test per SSICL
                                needIDN = true;
                            }

                            if (needIDN == true)
                            {
                                // *IDN? is skipped when auto-identify is off or security is lost;
                                // either case fails with a hint to allow the query.
                                if (device.AutoIdentify == true && device.WhatsHappening != WHATSHAPPENENUM.SECURITY_LOST)
                                {
                                    // The re-copy also drops any LXI results written before, so
                                    // the *IDN? outcome alone decides the result.
                                    elementCopy = MakeCopy(element); //do not save repeated *IDN? in case instrument is offline
                                    (elementCopy as ModelDeviceTcpip).SecurityStatus = currentSecurityStatus;

                                    var useTermChar = device.Protocol.Equals(LxiMdnsServiceType.LxiSocket.ToString());
                                    var deviceData = new DeviceIdentifyingData();
                                    PerformIdnQuery(device.VisaName, deviceData, useTermChar);
                                    ExtractIdentityInformation(elementCopy, deviceData);
                                    // Only a successful query re-labels the source, so later
                                    // verifications take the Idn branch.
                                    if (!elementCopy.Failed)
                                    {
                                        (elementCopy as ModelDeviceTcpip).DetailsSource = ModelDeviceTcpip.DetailsSourceVisaNameIdn;
                                    }
                                }
                                else
                                {
                                    elementCopy.Failed = true;
                                    elementCopy.FailedReason = "Unable to determine device identity. Try allowing *IDN query.";
                                }
                            }
                            break;
                        }
                    case DetailsSourceEnum.LocalDot:
                    case DetailsSourceEnum.IpBDot:
                        {
                            //interfaces should not get here ...
                            elementCopy.Failed = false;
                            return elementCopy;
                        }
                    case DetailsSourceEnum.LocalHislipServer:
                        //requires a web exchange with ourself ...
                        elementCopy.Failed = device.IsAdvertiseAsDevice4HislipSoftware ? false : (string.IsNullOrEmpty(device.ServerID) ? false : (LocalhostHislipServerWatcher.IsLocalhostHislipServerAlive(device.RemoteName) == false));
                        return elementCopy;
                    case DetailsSourceEnum.ManualAdd:
                        // A manually added device keeps the Failed state of its clone and goes on
                        // to the shared checks below.
                        break;
                    default:
                        elementCopy.Failed = true;
                        elementCopy.FailedReason = "Unrecognized discovery type.";
                        break;
                }
                // For LXI, Idn and Unknown sources, a failure while security is lost is overturned
                // by a 500 ms ping, using the IP address first and the host name only when there
                // is no IP.
                if (device.WhatsHappening == WHATSHAPPENENUM.SECURITY_LOST && elementCopy.Failed)
                {
                    //this alleviates from doing an *IDN? on a device that was discovered as LXI 
                    //When computer gets only ICMP security permission, we try LXI - should work, but it doesn't
                    //so we try *IDN?, but that does not work either - so we get stuck

                    //simply qualify the device by PING using its previous address;
                    //IP Addresses are normally not moving around when on the same subnet the instrument will
                    //be addressed by its IP address and not DNS hostname
                    if (detSourceValue == DetailsSourceEnum.DetailsIsLxi ||
                        detSourceValue == DetailsSourceEnum.Idn ||
                        detSourceValue == DetailsSourceEnum.Unknown)
                    {
                        var bPing = HostPing.CanPing(!string.IsNullOrEmpty(device.IpAddressString) ?
                                                            device.IpAddressString : device.HostName, 500);
                        if (bPing == true)
                        {
                            elementCopy.Failed = false;
                            elementCopy.FailedReason = string.Empty;
                        }
                        mLogger.LogInformation($"{device.VisaName} {detSourceValue.ToString()} Verify failed, PING host {(bPing ? "succeed." : "failed.")}");
                    }
                }

                if (!elementCopy.Failed)
                {
                    // Reverse DNS is only tried for devices that passed.
                    DoDnsLookupIfNeeded(elementCopy);
                }

                // Runs for passed and failed devices alike, since a healthy mDNS twin can clear a
                // failure.
                PropagateStaticAndMdnsData(elementCopy, model);

                if (!elementCopy.Failed)
                {
                    // Checked last, so a missing network overrides every earlier success.
                    if (NetworkInterface.GetIsNetworkAvailable() == false)
                    {
                        elementCopy.Failed = true;
                        elementCopy.FailedReason = "No LAN access is available.";
                    }
                }

                if (_verbose == true)
                {
                    mLogger.LogInformation(
                    $"On exit: {(device.IsMdnsVerified ? "MDNSVerfied" : "")} {(device.Failed ? "Failed" : "")} model {device.ModelNumber}, PID {device.PersistentId} for {device.VisaName}");
                }
                if (device.Failed == true)
                {
                    mLogger.LogInformation(
                        $"{device.VisaName} Verify Failed: {device.FailedReason}");
                }
            }

            else if (elementCopy is ModelInterfaceTcpip)
            {
                //non-TCPIP0 default interfaces can share the same LogicalUnit:Tcpip
                //the "TCPIP0" is a controller interface and separate LANDevices can bind to it, 
                //but even if user removes ModelDevice, let them view the interface at least until next rescan !!!
                elementCopy.Failed = false;
                // Every TCPIP interface passes. All but TCPIP0 are exported.
                if (!elementCopy.VisaName.Equals("TCPIP0", StringComparison.InvariantCultureIgnoreCase))
                    ((ModelInterfaceTcpip)elementCopy).Exported = true;
                else ((ModelInterfaceTcpip)elementCopy).Exported = false;
            }
            else
            {
                // Elements of any other kind fail.
                elementCopy.Failed = true;
                elementCopy.FailedReason = "Unrecognized device or interface type";
            }

            return elementCopy;
        }

        /// <summary>
        /// Sets SecurityStatus from the instrument's LXI common configuration. With no provider the
        /// status is left as cloned.
        /// </summary>
        void getSecurityModeByLxi(ModelElement elementCopy)
        {
            ModelDeviceTcpip device = elementCopy as ModelDeviceTcpip;

            // The IP address is preferred and the host name is used only when it is empty; with
            // neither, the status is left unchanged.
            string hostIp = !String.IsNullOrEmpty(device.IpAddressString) ? device.IpAddressString : device.HostName;
            if (hostIp.Length <= 0) return;

            if (_lxiInfo != null)
            {
                var timeback = _lxiInfo.Timeout;
                _lxiInfo.Timeout = 3 * 1000; // 3 seconds
                var xml = _lxiInfo.GetCommonConfiguration(hostIp);
                _lxiInfo.Timeout = timeback;

                // No configuration or no security support gives NOT_SUPPORTED. Otherwise
                // UnsecureMode chooses between the unsecure and secure "now" states.
                if (xml == null || xml.SupportSecurity == false)
                {
                    device.SecurityStatus = ConnectionExpert.Framework.SecurityStatus.NOT_SUPPORTED;
                    return; 
                }
                else if (xml.UnsecureMode == true)
                {
                    device.SecurityStatus = ConnectionExpert.Framework.SecurityStatus.SUPPORT_UNSECURE_MODE_NOW;
                    return;
                }
                else
                {
                    device.SecurityStatus = ConnectionExpert.Framework.SecurityStatus.SUPPORT_SECURE_MODE_NOW;
                    return;
                }
            }
        }

        // propagate the following properties from static matched device to mDNS discovered device:
        // 1. static / auto identify settings + other device config data by matching FixResourceName
        // 2. manufacturer + model no. + serial no + dns host name by matching the IP address
        private void PropagateStaticAndMdnsData(ModelElement elementCopy, IInstrumentRepository model)
        {
            var deviceCopy = elementCopy as ModelDeviceTcpip;
            // Each repository TCPIP device at an equivalent LAN location is applied in turn, so
            // where several match, the last one applied wins.
            foreach (var d in model.GetDevices().Where(d => (d as ModelDeviceTcpip) != null && (d as ModelDeviceTcpip).IsEquivalentLanLocation(deviceCopy)).Select(d => d as ModelDeviceTcpip).ToList())
            {
                // Static and FixResourceName
                if (d.StaticallyDefined && d.PersistentId != deviceCopy.PersistentId && d.IsEquivalent(deviceCopy))
                {
                    // Only a different static record that is fully equivalent passes on the user's
                    // static, auto-identify and favorite settings.
                    deviceCopy.StaticallyDefined = d.StaticallyDefined;
                    deviceCopy.AutoIdentify = d.AutoIdentify;
                    deviceCopy.FavoriteConnection = d.FavoriteConnection;
                }
                // Manufacturer + model no. + serial no + dns host name
                if (d.IsMdnsVerified)
                {
                    deviceCopy.Manufacturer = d.Manufacturer;
                    deviceCopy.ModelNumber = d.ModelNumber;
                    deviceCopy.SerialNumber = d.SerialNumber;
                    // DetailsSource is copied only when the twin has one set, so a None source
                    // does not erase the copy's own.
                    if (d.DetailsSource != ModelDeviceTcpip.DetailsSourceNone)
                    {
                        deviceCopy.DetailsSource = d.DetailsSource;
                    }
                    // A failure is cleared only by a twin that did not fail and whose source is
                    // mDNS.
                    if (deviceCopy.Failed && !d.Failed && d.DetailsSource == ModelDeviceTcpip.DetailsSourceMdns)
                    {
                        deviceCopy.Failed = d.Failed;
                        deviceCopy.FailedReason = d.FailedReason;
                    }
                    // The mDNS-verified flag is copied only onto static copies that are fully
                    // equivalent to the twin.
                    if (deviceCopy.StaticallyDefined && deviceCopy.IsEquivalent(d))
                        deviceCopy.IsMdnsVerified = d.IsMdnsVerified;
                }
                
            }
        }

        private static ModelElement MakeCopy(ModelElement element)
        {
            var elementCopy = element.Clone();
            // Every verification result is marked Verified, which
            // FindLanLocationEquivalentVerifiedElement requires when it searches for equivalents.
            elementCopy.Verified = true;
            return elementCopy;
        }

        #endregion

        #region IManuallyAdd

        /// <summary>
        /// 
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model)
        {
            // These two names are the prefixes that GetManualAddParameters, ConstructElement and
            // the edit methods match on.
            return new List<String>() { "LAN instrument", "LAN interface" };
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public IMetaDictionary GetManualAddParameters(String deviceName, IInstrumentRepository model)
        {
            ModelElement me = null;
            ModelInterfaceTcpip mi = null;

            // A new instrument is placed under TCPIP0. When the repository has no TCPIP0, an
            // interface that is never stored is created only to parent the template.
            if (deviceName.StartsWith("LAN instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                mi = model.FindByVisaName("TCPIP0") as ModelInterfaceTcpip;

                if (mi == null)
                {
                    mi = new ModelInterfaceTcpip();
                    mi.VisaInterfaceId = "TCPIP0";
                }

                var disco = new ModelDeviceTcpip();

                disco.Parent = mi;
                disco.ParentId = mi.PersistentId;
                disco.HostName = String.Empty;
                // The template defaults to VXI-11 "inst0" with auto-identify and favorite on, and
                // is marked static.
                disco.Protocol = LxiMdnsServiceType.Vxi11.ToString();
                disco.RemoteName = "inst0";
                disco.AutoIdentify = true;
                disco.FavoriteConnection = true;

                me = disco;
                me.StaticallyDefined = true;
            }
            else if (deviceName.StartsWith("LAN interface", StringComparison.InvariantCultureIgnoreCase))
            {
                mi = new ModelInterfaceTcpip();
                // Only this agent's interfaces are searched for clashing identifiers.
                var interfaces = model.GetInterfaces().Where(i => i.AgentName.Equals(AgentId)).Select(i => i as ModelInterfaceTcpip).ToList();

                int interfaceIdCounter = 1;
                var visaId = "TCPIP";
                var sicl = "lan";
                var newVisaId = string.Empty;
                var newSiclId = string.Empty;
                bool needIdAdjust = true;

                // Finds the lowest n from 1 for which neither TCPIPn nor lann is taken, rescanning
                // after each bump. Example: existing TCPIP1 and lan2 give n=3.
                while (needIdAdjust == true)
                {
                    needIdAdjust = false;
                    newVisaId = string.Format("{0}{1}", visaId, interfaceIdCounter);
                    newSiclId = string.Format("{0}{1}", sicl, interfaceIdCounter);
                    foreach (var i in interfaces)
                    {
                        if (i.VisaInterfaceId.Equals(newVisaId) || i.SiclInterfaceId.Equals(newSiclId))
                        {
                            needIdAdjust = true;
                            interfaceIdCounter ++;
                            break;
                        }
                    }
                }

                int boardId = 30; // note that the magic number 30
                needIdAdjust = true;
                // Finds the lowest free LogicalUnit from 30 upward. Example: interfaces using 30
                // and 31 give 32.
                while (needIdAdjust == true)
                {
                    needIdAdjust = false;
                    foreach(var i in interfaces)
                    {
                        if (i.LogicalUnit.Equals(boardId.ToString()))
                        {
                            needIdAdjust = true;
                            boardId ++;
                            break;
                        }
                    }
                }

                mi.VisaInterfaceId = newVisaId;
                mi.SiclInterfaceId = newSiclId;
                mi.LogicalUnit = boardId.ToString();

                me = mi;
                me.StaticallyDefined = true;
            }

            // A name matching neither prefix gives an empty dictionary.
            return (me != null ? GetElementRepresentation(me) : new MetaDictionary());
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="parameters"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
        {
            ModelElement element = null;

            // The dictionary must contain PersistentId, which becomes the record's id.
            var props = parameters.ToPropertyDictionary();
            var persistentId = props["PersistentId"];

            // "LAN instrument" names and any name containing "::" are built as devices. Everything
            // else is tried as an interface.
            if (name.StartsWith("LAN instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                var raw = new DeviceDataRecord(persistentId) { Properties = props };
                element = ReconstituteDevice(raw);
            }
            else if (name.StartsWith("LAN interface", StringComparison.InvariantCultureIgnoreCase))
            {
                var raw = new InterfaceDataRecord(persistentId) { Properties = props };
                element = ReconstituteInterface(raw);
            }
            else if (name.Contains("::")) // For Scanner parameters repair
            {
                var raw = new DeviceDataRecord(persistentId) { Properties = props };
                element = ReconstituteDevice(raw);
            }
            else
            {
                var raw = new InterfaceDataRecord(persistentId) { Properties = props };
                element = ReconstituteInterface(raw);
            }

            // The parent is looked up in the repository when only its id is known.
            if (element != null && element.Parent == null && element.ParentId.Length > 0)
            {
                element.Parent = model.FindById(element.ParentId);
            }

            return element;
        }

        #endregion

        #region IManuallyEdit

        /// <summary>
        /// 
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
        {
            List<String> result = new List<String>();
            // Only static TCPIP devices can be edited, but every TCPIP interface can. Each entry
            // is the add prefix, a space and the VISA name.
            var devices = model.GetDevices().Where(e => (e as ModelDeviceTcpip != null) && e.StaticallyDefined).Select(e => string.Format("{0} {1}", "LAN instrument", e.VisaName)).ToList();
            result.AddRange(devices);

            var interfaces = model.GetInterfaces().Where(e => (e as ModelInterfaceTcpip != null)).Select(e => string.Format("{0} {1}", "LAN interface", e.VisaName)).ToList();
            result.AddRange(interfaces);

            return result;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="editName"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public IMetaDictionary GetEditableParameters(String editName, IInstrumentRepository model)
        {
            IMetaDictionary parameters = new MetaDictionary();
            String visaName = string.Empty;

            if (editName.StartsWith("LAN instrument", StringComparison.InvariantCultureIgnoreCase))
            {
                // Removing the prefix and trimming recovers the VISA name. Example: "LAN
                // instrument TCPIP0::host::inst0::INSTR" gives "TCPIP0::host::inst0::INSTR".
                visaName = editName.Replace("LAN instrument", string.Empty).Trim();
                var eb = model.FindByVisaName(visaName);
                if (eb == null)
                {
                    return parameters;
                }
                // An element that is neither kind of TCPIP element yields an empty dictionary from
                // GetElementRepresentation.
                parameters = GetElementRepresentation(eb);

            }
            else if (editName.StartsWith("LAN interface", StringComparison.InvariantCultureIgnoreCase))
            {
                visaName = editName.Replace("LAN interface", string.Empty).Trim();
                var intf = model.FindByVisaName(visaName) as ModelInterfaceTcpip;
                if (intf == null)
                {
                    return parameters;
                }

                //now add the list of dependent elements so the api-file
                //can provide it to a UI for explanation to a user ...
                List<string> dependents =
                    model.GetInterfaces().Where(d => (d as ModelInterface).RequiredParentInterfaceId == intf.VisaInterfaceId).Select(d => d.VisaName).ToList();

                intf.HasDependents = dependents.Count > 0;
                intf.Dependents = dependents;

                // Interfaces are described by ApiRepresentationLan, which has access to the
                // dependents list, instead of the plain record.
                parameters = ApiRepresentationLan.MakeInterfaceParameters(this, intf);
            }

            return parameters;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="editableElement"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public ModelElement UpdateParameters(ModelElement editableElement, IMetaDictionary parameters)
        {
            ModelElement element = null;

            var props = parameters.ToPropertyDictionary();
            var persistentId = props["PersistentId"];

            // The kind of the element being edited decides which record type is rebuilt. The
            // returned element is new and the one passed in is not changed.
            if (editableElement is ModelDevice)
            {
                var raw = new DeviceDataRecord(persistentId) { Properties = props };
                element = ReconstituteDevice(raw);
            }
            else
            {
                var raw = new InterfaceDataRecord(persistentId) { Properties = props };
                element = ReconstituteInterface(raw);
            }

            return element;
        }

        #endregion

        #region IDeleteStragery

        /// <summary>
        /// 
        /// </summary>
        /// <param name="id"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        public IEnumerable<ModelElement> DeleteDevice(string id, IInstrumentRepository model)
        {
            // Starts from the repository's default delete result. Only its first element decides
            // which extra items are added.
            var result = new List<ModelElement>(model.DefaultDeleteDevice(id));

            if (result.Count > 0 )
            {
                ModelElement element = result[0];

                if (element is ModelInterfaceTcpip)
                {
                    var tcpipInterface = element as ModelInterfaceTcpip;
                    ((tcpipInterface.Clone() as ModelInterfaceTcpip)).StaticallyDefined = false;
                    // Evaluated lazily when InsertRange runs. mDNS-verified, mDNS-sourced children
                    // become undeleted plain copies, and all others become deleted clones.
                    var childDevices = model.GetChildren(tcpipInterface).
                        Select(child =>
                                    {
                                        ModelDeviceTcpip childMd = null;
                                        ModelDeviceTcpip cd = (child).As<ModelDeviceTcpip>();
                                        if (cd != null && cd.IsMdnsVerified && cd.DetailsSource.Equals(ModelDeviceTcpip.DetailsSourceMdns, StringComparison.InvariantCulture))
                                        {
                                            childMd = GetDeleteDeviceCopy(cd);
                                        }
                                        else
                                        {
                                            childMd = ((child.Clone()).As<ModelDeviceTcpip>());
                                            if (childMd != null)
                                            {
                                                childMd.Deleted = true;
                                            }
                                        }

                                        return childMd;
                                    });

                    // Children go before the interface, so they are handled before their parent is
                    // removed.
                    result.InsertRange(0, childDevices.Where(child => child != null));
                }
                else if (element is ModelDeviceTcpip)
                {
                    var device = element as ModelDeviceTcpip;
                    // An mDNS-verified, mDNS-sourced device under an auto-discovering interface is
                    // replaced by an undeleted plain copy instead of being removed.
                    if (device.IsMdnsVerified && device.DetailsSource.Equals(ModelDeviceTcpip.DetailsSourceMdns, StringComparison.InvariantCulture)
                        && (device.Parent is ModelInterfaceTcpip) && (device.Parent as ModelInterfaceTcpip).AutoDiscoverDevices)
                    {
                        result.Remove(element);
                        var deviceCopy = GetDeleteDeviceCopy(device);
                        result.Add(deviceCopy);
                    }
                    else
                    {
                        // Any other device is added when the default result lacks it.
                        if (!result.Contains(device))
                        {
                            result.Add(device);
                        }
                    }
                }
            }

            return result;
        }

        private static ModelDeviceTcpip GetDeleteDeviceCopy(ModelDeviceTcpip lanDevice)
        {
            // The copy keeps its identity details and clears Deleted along with the static,
            // auto-identify and favorite flags.
            ModelDeviceTcpip dc = lanDevice.CopyDetailsToNewDevice() as ModelDeviceTcpip;
            dc.StaticallyDefined = false;
            dc.AutoIdentify = false;
            dc.Deleted = false;
            dc.FavoriteConnection = false;
            return dc;
        }
        #endregion

        #region IDiscoveryBackgroundProcess

        /// <summary>
        /// monitor MDNS and VXI11 announcements
        /// </summary>
        /// <param name="token">to communicate cancellation and halting of the process</param>
        public void StartBackgroundProcessing(CancellationToken token)
        {
            mLogger.LogInformation("Starting background process.");
            // The watchers run from a long-lived task that waits on the token. A token cancelled
            // before the task starts keeps it from running at all.
            Task.Factory.StartNew(
                () =>
                {
                    MDnsWatcher mdns = null;
                    Vxi11Watcher vxi11 = null;
                    LanConnectionWatcher lanWatcher = null;
                    LocalhostHislipServerWatcher hsDiscovery = null;

                    // Each watcher is resolved and started in its own try, so one failure is
                    // logged and the rest still start.
                    try
                    {
                        mdns = mServiceProvider.GetService<MDnsWatcher>();
                        if (mdns != null)
                        {
                            mdns.SetRequestService(mServiceProvider.GetService<IInstrumentDiscoveryEngine>());
                            mdns.StartMonitoringMdnsEvents();
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Handle(mLogger, "Could not resolve MDnsWatcher.");
                    }

                    try
                    {
                        vxi11 = mServiceProvider.GetService<Vxi11Watcher>();
                        var intervalMs =
                            mServiceProvider.GetService<IConfiguration>().TimedDiscoveryTcpipVxi11Ms();
                        if (vxi11 != null)
                        {
                            vxi11.StartMonitoringVxi11(intervalMs);
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Handle(mLogger, "Could not resolve Vxi11Watcher.");
                    }

                    try
                    {
                        lanWatcher = mServiceProvider.GetService<LanConnectionWatcher>();
                        if (lanWatcher != null)
                        {
                            lanWatcher.StartMonitor();
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Handle(mLogger, "Could not resolve LanConnectionWatcher.");
                    }
                    
                    try
                    {
                        hsDiscovery = mServiceProvider.GetService<LocalhostHislipServerWatcher>();
                        if (hsDiscovery != null)
                        {
                            // The HiSLIP watcher receives the token itself and is not stopped
                            // explicitly below.
                            hsDiscovery.StartDiscoveringLocalhostHislipServer(token);
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.Handle(mLogger, "Could not resolve LocalhostHislipServerWatcher.");
                    }
                  

                    // Blocks this task's thread until the token is cancelled, then stops the three
                    // watchers that were started.
                    WaitHandle.WaitAll(new[] { token.WaitHandle });

                    if (mdns != null)
                    {
                        mdns.StopMonitoringMdnsEvents();
                    }
                    if (vxi11 != null)
                    {
                        vxi11.StopMonitoringVxi11();
                    }
                    if (lanWatcher != null)
                    {
                        lanWatcher.StopMonitor();
                    }
                },
                token);
        }

        #endregion

        #region Utilities
        /// <summary>
        /// Passes when an address string in the instrument's LXI data matches the device's
        /// protocol, remote name and port, and then copies identity fields from that data.
        /// </summary>
        private bool VerifyByLxiInformation(ModelElement elementCopy, ModelDeviceTcpip device, ILxiInfo lxiInfoProvider)
        {
            var target = elementCopy as ModelDeviceTcpip;

            if (target == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "This is not a valid element for this agent.";
                return false;
            }

            // The IP address is preferred and the host name is used only when it is empty.
            string hostIp = !String.IsNullOrEmpty(target.IpAddressString) ? target.IpAddressString : target.HostName;
            if (hostIp.Length <= 0)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "The device to be verified does not have a Hostname or IP Address";
                return false;
            }

            if (lxiInfoProvider == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "The LXI information provider is not available";
                return false;
            }

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // The timeout is forced to 3000 ms for this query only and restored right after it.
            var backTimeout = lxiInfoProvider.Timeout;
            lxiInfoProvider.Timeout = 3 * 1000; // 3 seconds
            var xml = lxiInfoProvider.GetLxiInfo(hostIp);
            lxiInfoProvider.Timeout = backTimeout;

            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds > 1000 && mLogger != null)
            {
                mLogger.LogInformation($"reading Lxi Info for {target.ToString()} took {stopwatch.ElapsedMilliseconds} mSec!!!");
            }
            if (xml == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "The LXI information page could not be opened.";
                return false;
            }

            //by default
            elementCopy.Failed = true;
            elementCopy.FailedReason = "Invalid VISA Address.";

            foreach (var network in xml.NetworkInfos)
            {
                // Without a known IP every network entry is considered. Otherwise only entries
                // whose IP type matches.
                if (String.IsNullOrEmpty(target.IpAddressString) || (network.MatchIpType(target.IpAddressString)))
                {
                    bool valid = false;
                    foreach (var str in network.InstrumentAddressStrings)
                    {
                        var visaIntfc = new VisaInfo(str);

                        string instName = string.Empty;
                        if (visaIntfc.ParamArray.Length > 1)
                        {
                            instName = visaIntfc.ParamArray[1];
                        }

                        // The first INSTR string of the same protocol that names a different
                        // instrument fails at once, even if a later string would match.
                        if (visaIntfc.ResourceClass == VisaResourceClass.Instrument)
                        {
                            if (target.Protocol.Equals(LxiMdnsServiceType.LxiHislip.ToString(), StringComparison.InvariantCulture)
                                || target.Protocol.Equals(LxiMdnsServiceType.Vxi11.ToString(), StringComparison.InvariantCulture))
                            {
                                // VXI-11 compares the inst name exactly and case-sensitively with
                                // RemoteName.
                                if (instName.StartsWith("inst", StringComparison.InvariantCulture)
                                    && target.Protocol.Equals(LxiMdnsServiceType.Vxi11.ToString(), StringComparison.InvariantCulture))
                                {
                                    if (!instName.Equals(target.RemoteName, StringComparison.InvariantCulture))
                                    {
                                        elementCopy.Failed = true;
                                        elementCopy.FailedReason = "Invalid remote device name.";
                                        return false;
                                    }
                                    else
                                    {
                                        valid = true;
                                        elementCopy.FailedReason = string.Empty;
                                        break;
                                    }
                                }
                                else if (instName.StartsWith("hislip", StringComparison.InvariantCulture)
                                    && target.Protocol.Equals(LxiMdnsServiceType.LxiHislip.ToString(), StringComparison.InvariantCulture))
                                {
                                    // HiSLIP accepts either the bare name or "name,port". Example:
                                    // RemoteName "hislip0" and Port 4880 match "hislip0" or
                                    // "hislip0,4880".
                                    string hislipConnectionString =
                                        String.Format("{0},{1}", target.RemoteName, target.Port);

                                    if (!(instName.Equals(target.RemoteName, StringComparison.InvariantCulture)
                                        || instName.Equals(hislipConnectionString, StringComparison.InvariantCulture)))
                                    {
                                        elementCopy.Failed = true;
                                        elementCopy.FailedReason = "Invalid hislip remote device name or port.";
                                        return false;
                                    }
                                    else
                                    {
                                        valid = true;
                                        elementCopy.FailedReason = string.Empty;
                                        break; //for each str
                                    }
                                }
                            }
                        }
                        if (visaIntfc.ResourceClass == VisaResourceClass.socket)
                        {
                            if (target.Protocol.Equals(LxiMdnsServiceType.LxiSocket.ToString(), StringComparison.InvariantCulture))
                            {
                                // A SOCKET string's second parameter must be the port as text.
                                // Example: Port 5025 matches "TCPIP0::host::5025::SOCKET".
                                if (!instName.Equals(target.Port.ToString(), StringComparison.InvariantCulture))
                                {
                                    elementCopy.Failed = true;
                                    elementCopy.FailedReason = "Invalid socket port.";
                                    return false;
                                }
                                else
                                {
                                    valid = true;
                                    elementCopy.FailedReason = string.Empty;
                                    break; //for each str
                                }//else
                            }//if
                        }//if
                    }//foreach str

                    // On a match the identity is taken from the LXI data, and the IP is filled
                    // from that network entry only when the device had none.
                    if (valid == true)
                    {
                        elementCopy.Failed = false;
                        target.Manufacturer = xml.Manufacturer;
                        target.ModelNumber = xml.Model;
                        target.SerialNumber = xml.SerialNumber;
                        target.FirmwareRevision = xml.FirmwareRevision;
                        target.DetailsSource = ModelDeviceTcpip.DetailsSourceLxiXml;
                        elementCopy.Description = xml.Description;
                        if (string.IsNullOrEmpty(target.IpAddressString))
                        {
                            target.IpAddressString = network.IpAddress;
                        }
                        break; //for each network
                    }
                }

            }

            return !elementCopy.Failed;
        }

        /// <summary>
        /// Identifies the device with *IDN? over a raw socket, and labels a successful result as
        /// socket-sourced.
        /// </summary>
        private bool VerifyBySocketIdn(ModelElement elementCopy, ModelDeviceTcpip device)
        {
            if (elementCopy == null)
            {
                return false;
            }

            if (device == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "No device model specified.";
                return false;
            }

            // With auto-identify off it returns false without changing Failed.
            if (!device.AutoIdentify)
            {
                return false;
            }

            if (!(elementCopy is ModelDeviceTcpip))
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "Element is not a TCPIP device.";
                return false;
            }

            // Perform a Socket *IDN? by its VisaName
            // if the VisaName is not a valid SOCKET, we manually construct a socket address for verify
            String socketVisa;
            socketVisa = device.VisaName;
            if (String.IsNullOrWhiteSpace(socketVisa) || (!socketVisa.ToUpper().EndsWith("SOCKET")))
            {
                String ip = device.IpAddressString;
                if (String.IsNullOrWhiteSpace(ip))
                    ip = device.HostName;
                if (String.IsNullOrWhiteSpace(ip))
                {
                    elementCopy.Failed = true;
                    elementCopy.FailedReason = "The device to be verified does not have a Hostname or IP Address";
                    return false;
                }
                socketVisa = string.Format("TCPIP0::{0}::5025::SOCKET", ip);
            }

            var deviceData = new DeviceIdentifyingData();

            // Socket queries always send the terminating character.
            PerformIdnQuery(socketVisa, deviceData, true);

            return ExtractIdentityInformation(elementCopy, deviceData, ModelDeviceTcpip.DetailsSourceSocketIdn);
        }

        /// <summary>
        /// Probes the device's web root, using the IP first and the host name only when there is no
        /// IP.
        /// </summary>
        private bool HasWebPageNow(ModelDeviceTcpip lxiDevice, int timeoutMs)
        {
            bool result = false;
            string host = string.IsNullOrEmpty(lxiDevice.IpAddressString) ? lxiDevice.HostName : lxiDevice.IpAddressString;
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            string myUri = string.Format("http://{0}", host);
            try
            {
                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(myUri);
                httpRequest.Timeout = timeoutMs;
                // Bypassing the cache makes each probe reach the instrument.
                httpRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                using (HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                {
                    // Only a 200 response counts as present.
                    if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        result = true;
                    }
                }
            }
            catch (WebException ex)
            {
                // HttpWebRequest reports non-success statuses as WebException, so any error
                // response is disposed and counted as absent. Other exception types are not caught
                // here.
                ex.Response?.Dispose();
                result = false; 
            }
            return result;
        }

        /// <summary>
        /// Expands an mDNS LXI HTTP announcement into one device per instrument address in the
        /// instrument's LXI data.
        /// </summary>
        void AddLxiInformationDevices(ModelDeviceTcpip lxiDevice, List<ModelElement> outputList)
        {
            if (lxiDevice == null || _lxiInfo == null || outputList == null)
            {
                return;
            }

            // The IP address is preferred and the host name is used only when it is empty; with
            // neither, nothing is added.
            string hostIp = !String.IsNullOrEmpty(lxiDevice.IpAddressString) ? lxiDevice.IpAddressString : lxiDevice.HostName;
            if (hostIp.Length <= 0)
            {
                return ;
            }

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var backTimeout = _lxiInfo.Timeout;
            _lxiInfo.Timeout = 3 * 1000; // 3 seconds
            var xml = _lxiInfo.GetLxiInfo(hostIp);
            _lxiInfo.Timeout = backTimeout;

            stopwatch.Stop();
            if (stopwatch.ElapsedMilliseconds > 1000 && mLogger != null)
            {
                mLogger.LogInformation($"reading Lxi Info for {hostIp} took {stopwatch.ElapsedMilliseconds} mSec!!!");
            }

            if (xml == null)
            {
                mLogger.LogInformation($"Did not find LXI Information for '{lxiDevice.Protocol}', host '{lxiDevice.HostName}', IP {lxiDevice.IpAddressString}");
                return;
            }

            // Only the first network entry's address strings are used.
            if (xml.NetworkInfos.Length > 0 && lxiDevice.DetailsSource.Equals(ModelDeviceTcpip.DetailsSourceMdns, StringComparison.InvariantCulture))
            {
                if (lxiDevice.Protocol.Equals(LxiMdnsServiceType.IvI_Lxi_Instrument_Control_HTTP.ToString(), StringComparison.InvariantCulture))
                {
                    foreach (var connectionString in xml.NetworkInfos[0].InstrumentAddressStrings)
                    {
                        // Strings that cannot be parsed or name an unsupported resource return
                        // null and are skipped.
                        var newDevice = BuildDeviceModelFromAddressString(connectionString, lxiDevice);
                        if (newDevice != null)
                        {
                            outputList.Add(newDevice);
                            mLogger.LogInformation($"adding service '{newDevice.Protocol}' for host '{newDevice.HostName}', IP {newDevice.IpAddressString}, PID {newDevice.PersistentId}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each repository TCPIP device with the same IP address, compared case-insensitively,
        /// queues a clone with its source reset. A static device is kept but marked failed, any
        /// other is deleted.
        /// </summary>
        void QueueDeleteOfSameIPAddressDevices(ModelDeviceTcpip sourceDevice, bool deleting, IInstrumentRepository model, List<ModelElement> outputList)
        {
            if (sourceDevice == null || model == null)
            {
                return;
            }

            var deviceBag = model.GetDevices();
            foreach (var ele in deviceBag)
            {
                var device = ele as ModelDeviceTcpip;
                // Devices without an IP address never match.
                if (device != null && !string.IsNullOrEmpty(device.IpAddressString) &&
                    device.IpAddressString.Equals(sourceDevice.IpAddressString, StringComparison.InvariantCultureIgnoreCase))
                {
                    //found a device with the same IP address as the input device; so "delete" this one ...
                    var ce = ele.Clone();
                    (ce as ModelDeviceTcpip).DetailsSource = ModelDeviceTcpip.DetailsSourceNone;

                    // Nothing is queued unless the caller passes deleting as true.
                    if (deleting)
                    {
                        if (ce.StaticallyDefined == true)
                        {
                            ce.Failed = true;
                            ce.FailedReason = "LXI mDNS instrument service deleted.";
                        }
                        else
                        {
                            ce.Deleted = true;
                        }

                        outputList.Add(ce);
                        if (mLogger != null && _verbose == true)
                        {
                            mLogger.LogInformation($"verifying service '{device.Protocol}' for host '{device.HostName}', IP {device.IpAddressString}");
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Builds a device from one LXI address string, starting from a copy of the announcing
        /// device's details. Returns null for strings that do not parse or name an unsupported
        /// resource.
        /// </summary>
        ModelDeviceTcpip BuildDeviceModelFromAddressString(string addressString, ModelDeviceTcpip sourceDevice)
        {
            var result = (ModelDeviceTcpip)sourceDevice.CopyDetailsToNewDevice();
            var visaInfo = new VisaInfo(addressString);
            if (visaInfo.ParseError || visaInfo.ParamArray.Length == 0) //should not happen ...
            {
                return null;
            }
            var host = visaInfo.ParamArray[0];
            string instOrPort = string.Empty;
            if (visaInfo.ParamArray.Length > 1)
            {
                instOrPort = visaInfo.ParamArray[1];
            }
            // A copy from an mDNS source keeps that source. Any other copy is labelled as LXI XML.
            if (!result.DetailsSource.Equals(ModelDeviceTcpip.DetailsSourceMdns))
            {
                result.DetailsSource = ModelDeviceTcpip.DetailsSourceLxiXml;
            }
            if (visaInfo.ResourceClass == VisaResourceClass.Instrument)
            {
                // An INSTR string with no second parameter or an "inst" name is VXI-11 with port
                // 0. An empty name becomes "inst0". Example: "TCPIP0::host::INSTR" gives
                // RemoteName "inst0".
                if (string.IsNullOrEmpty(instOrPort) || instOrPort.StartsWith("inst", StringComparison.InvariantCultureIgnoreCase))
                {
                    result.Protocol = LxiMdnsServiceType.Vxi11.ToString();
                    result.Port = 0;
                    result.RemoteName = instOrPort;
                    if (string.IsNullOrEmpty(instOrPort))
                    {
                        result.RemoteName = "inst0";
                    }
                }
                else if (instOrPort.StartsWith("hislip", StringComparison.InvariantCultureIgnoreCase))
                {
                    string port = String.Empty;
                    if (instOrPort.Contains(','))
                    {
                        port = instOrPort.Substring(instOrPort.IndexOf(",", StringComparison.InvariantCulture) + 1);
                        instOrPort = instOrPort.Substring(0, instOrPort.IndexOf(",", StringComparison.InvariantCulture));
                    }
                    result.Protocol = LxiMdnsServiceType.LxiHislip.ToString();
                    result.RemoteName = instOrPort;
                    result.Port = 4880;
                    if (!String.IsNullOrEmpty(port))
                    {
                        int portInt = -1;
                        if (int.TryParse(port, out portInt))
                        {
                            result.Port = portInt;
                        }
                    }
                }
                else
                {
                    // Other INSTR names, such as ones not starting with inst or hislip, are not
                    // turned into devices.
                    return null;
                }
            }
            else if (visaInfo.ResourceClass == VisaResourceClass.socket)
            {
                // SOCKET strings use the second parameter as the port, with 5025 when it does not
                // parse.
                result.Protocol = LxiMdnsServiceType.LxiSocket.ToString();
                result.RemoteName = String.Empty;
                result.Port = 5025;
                int portInt = -1;
                if (int.TryParse(instOrPort, out portInt))
                {
                    result.Port = portInt;
                }
            }
            else
            {
                return null;
            }

            return result;
        }

        private bool ExtractIdentityInformation(ModelElement elementCopy, DeviceIdentifyingData deviceData)
        {
            // Results without a stated source are labelled as VISA-name *IDN? results.
            return ExtractIdentityInformation(elementCopy, deviceData, ModelDeviceTcpip.DetailsSourceVisaNameIdn);
        }

        private bool ExtractIdentityInformation(ModelElement elementCopy, DeviceIdentifyingData deviceData, string detailsSource)
        {
            if (elementCopy == null)
            {
                return false;
            }

            if (deviceData == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = "*IDN? response unavailable or invalid.";
                return false;
            }


            var target = elementCopy as ModelDeviceTcpip;
            if (target == null)
            {
                elementCopy.Failed = true;
                elementCopy.FailedReason = $"ModelElement not ModelDeviceTcpip";
                return false;
            }

            // Identity fields are copied even on failure, so a failed query can leave them empty.
            target.Manufacturer = deviceData.Manufacturer;
            target.ModelNumber = deviceData.ModelNumber;
            target.SerialNumber = deviceData.SerialNumber;
            target.FirmwareRevision = deviceData.FirmwareRevision;
            target.FailedReason = deviceData.FailedReason;
            target.WarningReason = deviceData.WarningReason;
            // Failed and Warning come only from whether the reason strings are non-empty.
            target.Failed = !string.IsNullOrEmpty(deviceData.FailedReason);
            target.Warning = !string.IsNullOrEmpty(deviceData.WarningReason);
            if (!target.Failed )
            {
                // The source is relabelled only on success, so a failed query keeps the previous
                // DetailsSource.
                target.DetailsSource = detailsSource;
            }
            return !elementCopy.Failed;
        }

        bool IsPresentInHw(ModelElement element)
        {
            bool result = false;
            var device = element as ModelDeviceTcpip;
            if (device != null)
            {
                // A web page within 2000 ms is enough. Otherwise the config DLL verifies the
                // element, and its Failed flag decides presence.
                if (HasWebPageNow(device, 2000))
                {
                    result = true;
                }
                else
                {
                    // Without a DLL, and without a web page, the device counts as absent.
                    var hw = mServiceProvider.GetService<IConfigDll>(AgentName);
                    if (hw != null)
                    {
                        hw.InitializeDll();
                        hw.VerifyElement(element);
                        hw.UninitializeDll();
                        result = !element.Failed;
                    }
                }
            }

            return result;
        }

        ModelElement FindLanLocationEquivalentVerifiedElement(ModelElement element, IInstrumentRepository model)
        {
            var elementDevice = element as ModelDeviceTcpip;
            if (elementDevice == null)
            {
                return null;
            }

            // Returns the first repository TCPIP device that is verified, not failed and at an
            // equivalent LAN location; null when none.
            var matchingDevice = model.GetDevices().Where(i => (i as ModelDeviceTcpip != null) && (!i.Failed) && i.Verified
                                              && (i as ModelDeviceTcpip).IsEquivalentLanLocation(elementDevice)).
                                               Select(i => i as ModelDeviceTcpip).
                                               FirstOrDefault();
            if (matchingDevice == null)
            {
                return null;
            }

            return matchingDevice;
        }

        bool PerformIdnQuery(String visaAddress, DeviceIdentifyingData deviceData, bool useTermChar = false)
        {
            // Visa Address:  (the address of a Visa LAN or Socket instrument)
            // Manufacturer: (Manufacturer name for identified device)
            // ModelNumber: (Model for identidfied device)
            // SerialNumber: (SN for identified instrument)
            // FirmwareRevision: (FR for identified instrument)
            // Failed: true if and only if the device could not be identified
            // FailedReason:  (state in words why the instrument could not be identified)
            try
            {
                // The remote VISA client is borrowed from the factory and handed back in the outer
                // finally, even after an exception.
                IIORemoteClientFactory iorcFactory = mServiceProvider.GetService<IIORemoteClientFactory>();
                IIORemoteClient iorc = iorcFactory.GetRemoteKeysightVisaClient();                
                try
                {
                    if (iorc != null)
                    {
                        mLogger.LogInformation($"*IDN? query to {visaAddress}.");

                        iorc.SetUseKeysightVisa(true);

                        int status = -1073807298;
                        int resourceManagerHandle;
                        // The resource manager session is closed in the finally below whatever
                        // happens after it is opened.
                        status = iorc.ViOpenDefaultRM(out resourceManagerHandle);
                        try
                        {
                            // Any status at or above VisaStatus.Success is accepted, so VISA
                            // completion codes above zero pass too.
                            if (status >= VisaStatus.Success)
                            {
                                int handle;
                                status = iorc.ViOpen(resourceManagerHandle, visaAddress, VisaAccessMode.None, 0, out handle);
                                if (status >= VisaStatus.Success)
                                {
                                    try
                                    {
                                        // A 5000 ms I/O timeout bounds the *IDN? exchange. The
                                        // instrument handle is closed before the resource manager.
                                        iorc.ViSetAttribute(handle, VisaNative.VI_ATTR_TMO_VALUE, 5000);
                                        // true causes *IDN? to be transmitted with a trailing <LF> 
                                        // charactor when doing socket / raw TCP types
                                        deviceData.ReadAndParseIdnStringData(iorc, handle, visaAddress, useTermChar);
                                    }
                                    finally
                                    {
                                        iorc.ViClose(handle);
                                    }
                                    // A response with a manufacturer but no firmware field gets a
                                    // placeholder revision, so it is not left empty.
                                    if (!String.IsNullOrEmpty(deviceData.Manufacturer) && (String.IsNullOrEmpty(deviceData.FirmwareRevision)))
                                    {
                                        deviceData.FirmwareRevision = "<Unknown Revision>";
                                    }
                                }
                                else
                                {
                                    deviceData.FailedReason = "viOpen failed with status " + VisaBase.StatusToString(status);
                                }
                            }
                            else
                            {
                                deviceData.FailedReason = "viOpenDefaultRM failed with status " + VisaBase.StatusToString(status);
                            }
                        }
                        finally
                        {
                            iorc.ViClose(resourceManagerHandle);
                        }
                    }
                }
                finally
                {
                    iorcFactory.UngetRemoteClient(iorc);
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes the failure reason, so callers read failures from
                // deviceData instead of catching.
                deviceData.FailedReason = $"threw an exception: {ex}";
            }

            // True only with no failure and no warning. Callers in this class ignore it and read
            // deviceData instead.
            return String.IsNullOrEmpty(deviceData.FailedReason) && String.IsNullOrEmpty(deviceData.WarningReason);
        }

        /// <summary>
        /// Builds the editable parameter dictionary from the same records used for persistence.
        /// </summary>
        private IMetaDictionary GetElementRepresentation(ModelElement element)
        {
            var device = element as ModelDeviceTcpip;
            var interfaceIntf = element as ModelInterfaceTcpip;

            Dictionary<string, string> strs;
            if (device != null)
            {
                strs = CreateDeviceRepresentation(device).Properties;
            }
            else if (interfaceIntf != null)
            {
                strs = CreateInterfaceRepresentation(interfaceIntf).Properties;
            }
            else
            {
                // Other element kinds give an empty case-insensitive dictionary.
                strs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            return new MetaDictionary(strs);
        }

        private bool AreSameEntity(ModelElement toMerge, ModelElement inModel)
        {
            // Two elements are the same entity only when their PersistentIds match.
            return toMerge.PersistentId == inModel.PersistentId;
        }

        private bool AreEquivalentElements(ModelElement toMerge, ModelElement inModel)
        {
            // Equivalence is checked only between two TCPIP devices or two TCPIP interfaces. Mixed
            // kinds are never equivalent.
            bool isAllowed = ((toMerge is ModelDeviceTcpip) && (inModel is ModelDeviceTcpip));

            isAllowed |= ((toMerge is ModelInterfaceTcpip) && (inModel is ModelInterfaceTcpip));

            bool result = false;
            if (isAllowed)
            {
                result = toMerge.IsEquivalent(inModel);
            }
            return result;
        }

        /// <summary>
        /// Replaces a missing or ".local"-style host name with the reverse DNS name of the device's
        /// IP address.
        /// </summary>
        private void DoDnsLookupIfNeeded(ModelElement element)
        {
            var target = element as ModelDeviceTcpip;
            if (target == null)
            {
                return;
            }

            if (target.Failed)
            {
                return;
            }

            // Static devices keep the host name the user entered.
            if (target.StaticallyDefined)
            {
                return;
            }

            // Only empty host names, or names ending in "local" in any case, are looked up.
            // Example: "scope.local" may become its DNS name.
            if (string.IsNullOrEmpty(target.HostName) ||
                target.HostName.EndsWith("local", true, System.Globalization.CultureInfo.InvariantCulture))
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                try
                {
                    if (NetworkInterface.GetIsNetworkAvailable())
                    {
                        var he = Dns.GetHostEntry(target.IpAddressString);
                        if (!string.IsNullOrEmpty(he.HostName))
                        {
                            target.HostName = he.HostName;
                        }
                    }
                }
                catch (ArgumentNullException ex)
                {
                    var message = ex.Message;
                    ex.Handle(mLogger, message);
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    var message = ex.Message;
                    ex.Handle(mLogger, message);
                }
                catch (SocketException ex)
                {
                    var message = $"{ex.Message}  {element} {target.IpAddressString}";
                    ex.Handle(mLogger, message);
                }
                catch (ArgumentException ex)
                {
                    var message = ex.Message;
                    ex.Handle(mLogger, message);
                }
                stopwatch.Stop();
                // Logs only lookups that took more than one second.
                if (stopwatch.ElapsedMilliseconds > 1000 && mLogger != null)
                {
                    mLogger.LogInformation($"DNS lookup for {target.IpAddressString} hostname {target.HostName} took {stopwatch.ElapsedMilliseconds} mSec!!!");
                }
            }
        }

        /// <summary>
        /// Resets DetailsSource on the caller's own object, not a copy, before running the normal
        /// DoVerify path. The switch in DoVerifyInternal then chooses its branch from that reset
        /// value.
        /// </summary>
        public ModelElement DoManuallyVerify(ModelElement element, IInstrumentRepository model)
        {
            (element as ModelDeviceTcpip).DetailsSource = ModelDeviceTcpip.DetailsSourceNone;
            return DoVerify(element, model);
        }
        #endregion

        public ModelElement DoPreInterfaceAddEdit(ModelElement element, IInstrumentRepository model)
        {
            var iface = element as ModelInterfaceTcpip;
            if (iface != null)
            {
                // Marks the caller's interface so FindAndUpdateDevices skips the mDNS burst and
                // limits VXI-11 scanning while add/edit runs. The flag is not cleared here.
                iface.IsRunningInterfaceAddEdit = true;
            }
            return element;
        }

        /// <summary>
        /// Blocks the calling thread for the given number of milliseconds while mDNS runs. Nothing
        /// happens when no watcher is registered.
        /// </summary>
        private void startMdnsForAWhileSync(int ms)
        {
            var mdns = mServiceProvider.GetService<MDnsWatcher>();
            if (mdns != null)
            {
                mdns.StartMdns();
                Thread.Sleep(ms);
                mdns.StopMdns();
            }

        }
        //when user explicitly says "Verify Pending" I rescan MDNS for awhile
        private void StartMdnsForAWhile(int ms)
        {
            // Fire-and-forget, so discovery does not wait. Exceptions are logged with an empty
            // message and not rethrown.
            Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        startMdnsForAWhileSync(ms);
                    }
                    catch (Exception ex)
                    {
                        ex.Handle(mLogger, "");
                    }
                });
        }

        /// <summary>
        /// Does nothing. Watchers started by StartBackgroundProcessing keep running until its token
        /// is cancelled.
        /// </summary>
        public void Pause()
        {
           
        }


        public void Resume()
        {
           
        }
    }
}
