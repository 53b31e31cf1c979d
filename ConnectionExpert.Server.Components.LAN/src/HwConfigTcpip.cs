/*
 * Implements the TCP/IP agent's configuration hooks. It stores the driver's parameter list in the
 * non-config data store once. It reports one TCP/IP interface built from the auto-discover and
 * auto-poll settings, and lists VXI-11 candidates found by a local server search. It checks a
 * device by opening its VISA name through a client from the IO client factory. The four lookups go
 * through replaceable delegate properties that lazily fall back to the private methods, so
 * VerifyElement, GetAvailableInterfaces and GetAvailableDevices use whichever delegate is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using Connectivity.Common;
using Connectivity.Visa;
using ConnectionExpert.Native;
using Keysight.GartaLin.Connectivity.MdnsBrowser;
using System.Collections;
using System.Net.NetworkInformation;

namespace ConnectionExpert.Server.Components.LAN
{
    public class HwConfigTcpip : IConfigDll
    {
        /// <summary>
        /// Comma-separated parameter names that InitializeDll stores under TulipDriverName. The
        /// string is passed as a whole and not parsed here.
        /// </summary>
        private const string _tulipDriverParams = "LU,Name,Interface,Slot,BusAddr,sicl_infinity,lan_delta,sigio,log_errors,reserved,lanProtocol,ConnectTimeoutMs,TcpPortmapRequest,LanDeltaMs";

        private INonconfigDataStore _nonconfigDataManager = null;
        private IIORemoteClientFactory _ioRemoteClientFactory = null;
        /// <summary>
        /// Stays true when no settings are given; otherwise both flags come from configuration and
        /// are copied onto the interface that FindAvailableInterfaces builds.
        /// </summary>
        private readonly bool _autoDiscoverDevices = true;
        private readonly ILogger mLogger;
        private bool _autoPollForDevices;
        /// <summary>
        /// Set only after a successful save, so a missing store or missing data lets a later
        /// InitializeDll call try again.
        /// </summary>
        private bool _tulipParmsInitialized = false;
        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc = null;
        private IsInterfacePresentDelegate _isInterfacePresentProc = null;
        private GetAvailableDevicesDelegate _getAvailableDevicesProc = null;
        private IsDevicePresentDelegate _isDevicePresentProc = null;

        public HwConfigTcpip(INonconfigDataStore ncDataManager, IIORemoteClientFactory factory, IConfiguration settings, ILoggerFactory loggerFactory)
        {
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            mLogger = loggerFactory.CreateLogger<HwConfigTcpip>();

            if (settings != null)
            {
                _autoDiscoverDevices = ConfigurationExtensions.AutoDiscoverDevicesTcpip(settings);
                _autoPollForDevices = ConfigurationExtensions.AutoPollForDevicesTcpip(settings);
            }
        }

        /// <summary>
        /// Lazily falls back to FindAvailableInterfaces. Assigning null makes the next get recreate
        /// the default. Assigning another delegate replaces the search for every caller of
        /// GetAvailableInterfaces, including the default IsInterfacePresent.
        /// </summary>
        public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
        {
            get
            {
                if (_getAvailableInterfacesProc == null)
                    _getAvailableInterfacesProc = new GetAvailableInterfacesDelegate(FindAvailableInterfaces);
                return _getAvailableInterfacesProc;
            }
            set { _getAvailableInterfacesProc = value; }
        }
        public IsInterfacePresentDelegate IsInterfacePresentProc
        {
            get
            {
                if (_isInterfacePresentProc == null)
                    _isInterfacePresentProc = new IsInterfacePresentDelegate(IsInterfacePresent);
                return _isInterfacePresentProc;
            }
            set { _isInterfacePresentProc = value; }
        }
        /// <summary>
        /// Same lazy-default pattern, falling back to FindAvailableDevices; IsDevicePresentProc
        /// below does the same with IsDevicePresent.
        /// </summary>
        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get
            {
                if (_getAvailableDevicesProc == null)
                    _getAvailableDevicesProc = new GetAvailableDevicesDelegate(FindAvailableDevices);
                return _getAvailableDevicesProc;
            }
            set { _getAvailableDevicesProc = value; }
        }
        public IsDevicePresentDelegate IsDevicePresentProc
        {
            get
            {
                if (_isDevicePresentProc == null)
                    _isDevicePresentProc = new IsDevicePresentDelegate(IsDevicePresent);
                return _isDevicePresentProc;
            }
            set { _isDevicePresentProc = value; }
        }
        public delegate IEnumerable<ModelInterface> GetAvailableInterfacesDelegate();
        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent);
        public delegate IEnumerable<ModelDevice> GetAvailableDevicesDelegate(ModelInterface modelInterface);
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);

        public string AgentId
        {
            get { return IoAgentModuleTcpip.GetAgentId(); }
        }
        public string TulipDriverName
        {
            get { return IoAgentModuleTcpip.GetTulipDriverName(); }
        }


        public int GetAgentVersion()
        {
            return 0;
        }



        /// <summary>
        /// This method is called when the agent is initialized.
        /// </summary>
        /// <returns></returns>
        public bool InitializeDll()
        {
            bool result = false;

            if (!_tulipParmsInitialized)
            {
                if (_nonconfigDataManager != null)
                {
                    NonconfigData dataManager = _nonconfigDataManager.GetNonconfigData();
                    if (dataManager != null)
                    {
                        AddParamsEntry(dataManager);

                        // The data is saved back before the flag is set, so the parameter entry is
                        // written once per instance.
                        _nonconfigDataManager.SaveNonconfigData(dataManager);
                        _tulipParmsInitialized = true;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// This method is called when the agent is uninitialized.
        /// </summary>
        public void UninitializeDll()
        {
        }
        /// <summary>
        /// This method is called to see what interfaces exist that the agent can find.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ModelInterface> GetAvailableInterfaces()
        {
            return GetAvailableInterfacesProc.Invoke();
        }
        /// <summary>
        /// This method is called to see what devices exist on a particular interface.  The agent can find these.
        /// </summary>
        /// <param name="modelInterface"></param>
        /// <returns></returns>
        public IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc.Invoke(modelInterface);
        }
        /// <summary>
        /// This method is called to ensure that a specific element is present.
        /// </summary>
        /// <param name="element"></param>
        public void VerifyElement(ModelElement element)
        {
            // Both flags start true, and Failed is cleared only when a presence check passes.
            // Every other path ends failed with a FailedReason set.
            element.Verified = true;
            element.Failed = true;

            if (element is ModelInterfaceTcpip)
            {
                ModelInterfaceTcpip modelInterface = element as ModelInterfaceTcpip;
                // A replacement IsInterfacePresentProc receives this list. The default
                // IsInterfacePresent builds its own list through GetAvailableInterfaces.
                IEnumerable<ModelInterface> knownInterfaces = GetAvailableInterfaces();

                if (IsInterfacePresentProc.Invoke(modelInterface, knownInterfaces))
                    element.Failed = false;
                else
                    element.FailedReason = "The interface is not present";
            }
            else if (element is ModelDeviceTcpip)
            {
                ModelInterfaceTcpip parentInterface = null;
                ModelElement parent = element.Parent;
                // A device is checked only under a TCP/IP interface parent. Any other or missing
                // parent gives the VISA-interface reason without a presence check.
                if (parent != null)
                    parentInterface = parent as ModelInterfaceTcpip;

                if (parentInterface != null)
                {
                    ModelDeviceTcpip modelDevice = element as ModelDeviceTcpip;

                    if (IsDevicePresentProc.Invoke(modelDevice, parentInterface))
                        element.Failed = false;
                    else
                        element.FailedReason = "This device is not present.";
                }
                else
                    element.FailedReason = "The VISA interface for this device was not found.";
            }
            else
                element.FailedReason = "This is not a valid element for this agent.";
        }

        #region IConfigDll Implementation

        /// <summary>
        /// Not yet release
        /// </summary>
        /// <param name="modelInterface"></param>
        /// <param name="updatedInterface"></param>
        /// <returns></returns>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }

        #endregion


        /// <summary>
        /// See if we can find tcpip  interfaces on this machine:
        /// </summary>
        private IEnumerable<ModelInterface> FindAvailableInterfaces()
        {
            // Returns exactly one interface, board number 0, without probing the machine. An
            // interface passes IsInterfacePresent only if it is equivalent to this one.
            var foundInterfaces = new List<ModelInterface>();

            var tcpipInterface = new ModelInterfaceTcpip();
            mLogger.LogInformation($"From Config: AutoDiscoverDevices {_autoDiscoverDevices}, AutoPollforDevices {_autoPollForDevices}\n", "Lan.FindAvailableInterfaces");
            tcpipInterface.AutoDiscoverDevices = _autoDiscoverDevices;
            tcpipInterface.AutoPollForDevices = _autoPollForDevices;
            tcpipInterface.MainBoardNumber = 0;
            foundInterfaces.Add(tcpipInterface);

            return foundInterfaces.ToArray();
        }

        /// <summary>
        /// Is the specified Tcpip a known interface?
        /// </summary>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent)
        {
            bool result = false;

            var interfaces = GetAvailableInterfaces();
            var modelInterface = interfaceToCheck as ModelInterfaceTcpip;
            if (modelInterface != null)
            {
                foreach (var intf in interfaces)
                {
                    ModelInterfaceTcpip lanIntf = intf as ModelInterfaceTcpip;
                    if (lanIntf != null && lanIntf.IsEquivalent(modelInterface))
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// See if we can find tcpip instruments on this machine:
        /// </summary>
        /// <param name="modelInterface"></param>
        /// <returns></returns>
        private IEnumerable<ModelDevice> FindAvailableDevices(ModelInterface modelInterface)
        {
            const int timeout = 500;
            // Runs one search for servers on both LAN protocols with a timeout of 500. Every
            // address returned becomes a device, with no check that an instrument answers there.
            IPAddressEX[] ips = GetServerList.GetLocalServers(IPAddressEX.LanProtocolEnum.BothProtocols, timeout);

            // Convert the IP addresses into model devices:
            var foundDevices = new List<ModelDevice>();
            foreach (IPAddressEX ip in ips)
            {
                var lanDevice = new ModelDeviceTcpip();
                lanDevice.AgentName = IoAgentModuleTcpip.GetAgentId();
                lanDevice.IpAddressString = ip.IpAddressString;
               // Each candidate is described as a VXI-11 instrument at remote name inst0. It is
               // linked to the interface both by reference and by PersistentId.
               lanDevice.Protocol = LxiMdnsServiceType.VxiInst.ToString();
                lanDevice.RemoteName = "inst0";
                lanDevice.Parent = modelInterface;
                lanDevice.ParentId = modelInterface.PersistentId;

                foundDevices.Add(lanDevice);
            }

            mLogger.LogInformation($"{foundDevices.Count} possible VXI-11 devices.");

            // An empty search yields an empty array, logged as 0 possible devices.
            return foundDevices.ToArray();
        }


        /// <summary>
        /// Is this a known device?
        /// </summary>
        /// <param name="device"></param>
        /// <param name="parentInterface"></param>
        /// <returns></returns>
        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            bool result = false;
            // Presence is checked only for TCP/IP devices that have a VISA name and have
            // AutoIdentify set. All others report not present without any IO.
            if (!(device is ModelDeviceTcpip) || string.IsNullOrWhiteSpace(device.VisaName))
                return false;
            if (!device.AutoIdentify)
                return false;
            var cVisa = this._ioRemoteClientFactory.GetRemoteKeysightVisaClient();
            if (cVisa != null)
            {

                cVisa.SetUseKeysightVisa(true);
                int nRm;
                var retVal = cVisa.ViOpenDefaultRM(out nRm);
                // A status of 0 with a nonzero manager handle means the resource manager opened.
                // Otherwise the client is handed back and the device is reported absent.
                if (retVal == 0 && nRm != 0)
                {

                    int tempVisaObject;
                    // Discovered devices get 1000 as the connect timeout passed to ViOpen, and
                    // statically defined ones get 5000.
                    int connectTimeoutMs = 1000;
                    var deviceTcpip = device as ModelDeviceTcpip;
                    if (device.StaticallyDefined)
                        connectTimeoutMs = 5000;
                    if (cVisa.ViOpen(nRm, deviceTcpip.VisaName, 0, connectTimeoutMs, out tempVisaObject) == 0)
                    {
                        // A successful open is the whole presence test; no command is sent to the
                        // instrument.
                        result = true;

                        // See if we can get the ip address from the visaObject and store it in the device:
                        if (string.IsNullOrEmpty(deviceTcpip.IpAddressString))
                        {
                            var ipRetrievedFromVisa_sb = new System.Text.StringBuilder();
                            if (cVisa.ViGetAttribute(tempVisaObject, VisaAttribute.AttrTcpipAddr, ref ipRetrievedFromVisa_sb) == 0)
                                deviceTcpip.IpAddressString = ipRetrievedFromVisa_sb.ToString();
                        }
                        // The device session is closed before the manager handle. The client goes
                        // back to the factory whether or not the open succeeded.
                        cVisa.ViClose(tempVisaObject);

                    }
                    cVisa.ViClose(nRm);
                }
                this._ioRemoteClientFactory.UngetRemoteClient(cVisa);
            }
            return result;
        }

        private void AddParamsEntry(NonconfigData dataManager)
        {
            // Stores the parameter list under the name from IoAgentModuleTcpip.GetTulipDriverName.
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }

        private void AddTulipAliasEntry(NonconfigData dataManager)
        {

        }
    }
}
