using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Components.GPIB;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
namespace ConnectionExpert.Server.Components.GpibPci {
/// <summary>
/// Each agent CONF DLL has an instance of this class.
/// </summary>
    public class HwConfigGpibPci : IConfigDll {
        private const string _tulipDriverParams =
           "LU,Name,Interface,Slot,BusAddr,PNPvid,PNPModel,PNPsecId,PNPsn,SysCtl,PNPprefix,Discoverable,Hidden,ATNDelay";

        /// Tulip nonconfig parameter store
        private readonly INonconfigDataStore _nonconfigDataManager;

        /// SICL remote client factory
        private readonly IIORemoteClientFactory _ioRemoteClientFactory;

        private readonly ILogger mLogger;

        /// Set once the Tulip driver parameters have been written to the nonconfig data store
        private bool _tulipParmsInitialized;

        #region Configuration into and out of the agent

        public delegate IEnumerable<ModelDevice> GetAvailableDevicesDelegate(ModelInterface modelInterface);

        public delegate IEnumerable<ModelInterface> GetAvailableInterfacesDelegate();

        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface, out int openSessionCount);

        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent);

        /// Dependency injection point for listing the interfaces supported by tulip agent/driver
        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc; // our default implementation here or may be provided via the DI entry point

        /// Dependency injection point call through for test mocks to replicate interfaces existing for remote tests
        private IsInterfacePresentDelegate _isInterfacePresentProc;

        private GetAvailableDevicesDelegate _getAvailableDevicesProc; // our default implementation here or may be provided via the DI entry point

        private IsDevicePresentDelegate _isDevicePresentProc; // our default implementation here or may be provided via the DI entry point

        private static bool _DoCmdFindDeviceNotSupported;

        /// Structure to retrieve GPIB PCI interface information from driver
        [StructLayout(LayoutKind.Sequential)]
        private struct GpibPciInterfaceInfo {
            /// 0-disabled, 1-enabled and found
            public Int32 found;

            /// PNP Vendor ID
            public UInt32 pnpVendorId;

            /// PNP Model ID
            public UInt32 pnpModel;

            /// PNP Secondary ID
            public UInt32 pnpSecId;

            /// PNP Serial Number
            public UInt32 pnpSerialNumber;

            /// PNP Serial Number Prefix
            public UInt32 pnpSerialNumberPrefix;
        }

        [DllImport("intfcfg\\CfgIoGpibPci.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl,
           CharSet = CharSet.Ansi, EntryPoint = "initializeDll")]
        private static extern Int32 InitializeUnmanagedDll();

        [DllImport("intfcfg\\CfgIoGpibPci.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl,
           CharSet = CharSet.Ansi, EntryPoint = "uninitializeDll")]
        private static extern void UninitializeUnmanagedDll();

        [DllImport("intfcfg\\CfgIoGpibPci.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl,
           CharSet = CharSet.Ansi, EntryPoint = "getVersion")]
        private static extern Int32 GetVersion();

        [DllImport("intfcfg\\CfgIoGpibPci.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl,
           CharSet = CharSet.Ansi, EntryPoint = "getInterfaceCount")]
        private static extern Int32 GetInterfaceCount();

        [DllImport("intfcfg\\CfgIoGpibPci.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl,
           CharSet = CharSet.Ansi, EntryPoint = "getInterfaceInfo")]
        private static extern Int32 GetInterfaceInfo(Int32 index, ref GpibPciInterfaceInfo info);

        #endregion Configuration into and out of the agent
        # region IConfigDll interface

        /// <summary>Constructor for the PCI agent configuration class</summary>
        /// <param name="ncDataManager">A store for agent non configuration data</param>
        /// <param name="factory">Factory to create a remote client to get a GPIB-enabled SICL session</param>
        /// <param name="loggerFactory">Factory for the logger</param>
        public HwConfigGpibPci(INonconfigDataStore ncDataManager, IIORemoteClientFactory factory,
           ILoggerFactory loggerFactory) {
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            mLogger = loggerFactory.CreateLogger<HwConfigGpibPci>();
        }

        /// <summary>
        /// Delegate for the callback used to generate available interfaces.
        /// Defaults to FindAvailableInterfaces.
        /// </summary>
        public GetAvailableInterfacesDelegate GetAvailableInterfacesProc {
            get {
                if (_getAvailableInterfacesProc == null)
                    _getAvailableInterfacesProc = FindAvailableInterfaces;
                return _getAvailableInterfacesProc;
            }
            set { _getAvailableInterfacesProc = value; }
        }

        /// <summary>
        /// Delegate for implementation which validates whether a specified interface is present in a set of available
        /// interfaces
        /// </summary>
        public IsInterfacePresentDelegate IsInterfacePresentProc {
            get {
                if (_isInterfacePresentProc == null)
                    _isInterfacePresentProc = IsInterfacePresent;
                return _isInterfacePresentProc;
            }
            set { _isInterfacePresentProc = value; }
        }

        /// <summary>
        /// Delegate for the callback used to generate devices for passed parent interface.
        /// </summary>
        public GetAvailableDevicesDelegate GetAvailableDevicesProc {
            get {
                if (null == _getAvailableDevicesProc) {
                    _getAvailableDevicesProc = FindAvailableDevices;
                }
                return _getAvailableDevicesProc;
            }
            set { _getAvailableDevicesProc = value; }
        }

        /// <summary>
        /// Delegate for implementation which validates whether a specified device is present on its parent interface
        /// and reports the number of open sessions to it.
        /// </summary>
        public IsDevicePresentDelegate IsDevicePresentProc {
            get {
                if (_isDevicePresentProc == null) {
                    _isDevicePresentProc = IsDevicePresent;
                }
                return _isDevicePresentProc;
            }
            set { _isDevicePresentProc = value; }
        }

        /// <summary>
        /// The identifier for this agent as supplied to the remote agent factory
        /// </summary>
        public string AgentId { get { return IoAgentModuleGpibPci.GetAgentId(); } }

        /// <summary>
        /// The Tulip agent/driver name
        /// </summary>
        public string TulipDriverName { get { return IoAgentModuleGpibPci.GetTulipDriverName(); } }

        /// <summary>
        /// Returns: Always zero
        /// </summary>
        public int GetAgentVersion() {
            return 0;
        }

        /// <summary>
        /// Run time initialization during a Tulip agent load.
        /// Registers the driver parameters once and initializes the unmanaged configuration DLL.
        /// </summary>
        /// <returns>Always false</returns>
        public bool InitializeDll() {
            bool retVal = false;

            if (!_tulipParmsInitialized && _nonconfigDataManager != null) {
                NonconfigData dataManager = _nonconfigDataManager.GetNonconfigData();
                if (dataManager != null) {
                    AddParamsEntry(dataManager);
                    _nonconfigDataManager.SaveNonconfigData(dataManager);
                    _tulipParmsInitialized = true;
                }
            }

            InitializeUnmanagedDll();

            return retVal;
        }

        /// <summary>Releases the unmanaged configuration DLL.</summary>
        public void UninitializeDll() {
            UninitializeUnmanagedDll();
        }

        /// <summary>
        /// Callback interface to list agent hardware interfaces.
        /// Returns the set of interfaces detected for Tulip/APCI agent
        /// </summary>
        public IEnumerable<ModelInterface> GetAvailableInterfaces() {
            return GetAvailableInterfacesProc();
        }

        /// <summary>
        /// Interface callback to list hardware devices connected to an interface.
        /// </summary>
        /// <param name="modelInterface">A model interface to generate child elements for</param>
        /// <returns>Connected device descriptions</returns>
        public IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface) {
            return GetAvailableDevicesProc(modelInterface);
        }

        /// <summary>
        /// Verifies the parameters of an element by:
        /// 1. Setting the Failed property
        /// 2. Setting the Verified property
        /// 3. Setting the FailedReason property
        /// </summary>
        /// <param name="element">The main element to verify - GPIB interface or device object</param>
        public void VerifyElement(ModelElement element) {
            element.Verified = true;
            element.Failed = true; // Assume verification fails until proven otherwise
            if (element is ModelInterfaceGpibPci) {
                ModelInterfaceGpibPci modelInterface = element as ModelInterfaceGpibPci;
                var interfaces = GetAvailableInterfaces();
                if (IsInterfacePresentProc(modelInterface, interfaces)) {
                    element.Failed = false;
                } else {
                    element.FailedReason = "The interface is not present";
                }
            } else if (element is ModelDeviceGpib) {
                /**
                 * At a minimum, the instrument must be found on the bus.
                 * The session count of open sessions is returned from IsDevicePresent
                 */
                ModelInterfaceGpibPci pciInterface = null;
                ModelElement parentElement = element.Parent;
                if (null != parentElement)
                    pciInterface = parentElement as ModelInterfaceGpibPci;
                if (null != pciInterface) {
                    if (!pciInterface.AutoDiscoverDevices &&
                        (element as ModelDeviceGpib).IsManuallyVerify == false) {
                        element.Failed = false;
                        return;
                    }
                    ModelDeviceGpib modelDevice = element as ModelDeviceGpib;
                    int openSessionCount;
                    if (IsDevicePresentProc(modelDevice, pciInterface, out openSessionCount)) {
                        element.Failed = false;
                        modelDevice.OpenSessionCount = openSessionCount;
                    } else {
                        element.FailedReason = "This device is not present.";
                    }
                } else {
                    element.FailedReason = "The VISA interface for this device was not found.";
                }
            } else
                element.FailedReason = "This is not a valid element for this agent.";
        }

        /// <summary>
        /// Update the hardware to reflect changes in the data model.
        /// </summary>
        /// <param name="modelInterface">The interface as currently held in the data model</param>
        /// <param name="updatedInterface">Element structure containing updated parameters to synchronize hardware with</param>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface) {
            // Ensure this is one of our components
            bool retVal = true;
            ModelInterfaceGpibPci interfaceToUpdate = updatedInterface as ModelInterfaceGpibPci;
            ModelInterfaceGpibPci parentInterface = modelInterface as ModelInterfaceGpibPci;

            if (interfaceToUpdate.SystemController != parentInterface.SystemController) {
                retVal = UpdateHardwareSysCtlState(interfaceToUpdate);
            } // SystemController change

            if (parentInterface.BusAddress != interfaceToUpdate.BusAddress) {
                    retVal &= UpdateHardwareBusAddress(interfaceToUpdate);
            } // BusAddress change
            
            return retVal;
        }

        #endregion IConfigDll interface
        #region Support methods for GPIB PCI agent

        /// <summary>
        /// Query the tulip driver for the installed GPIB interface cards
        /// </summary>
        private IEnumerable<ModelInterface> FindAvailableInterfaces() {
            List<ModelInterface> interfaces = new List<ModelInterface>();
            try {
                int gpibInterfaceCount = GetInterfaceCount();
                for (int index = 0; index < gpibInterfaceCount; index++) {
                    GpibPciInterfaceInfo gpibPciInterfaceInfo = new GpibPciInterfaceInfo();
                    int retVal = GetInterfaceInfo(index, ref gpibPciInterfaceInfo);
                    if (retVal > 0) {
                        var modelInterface = new ModelInterfaceGpibPci();
                        modelInterface.PNPvid = (int)gpibPciInterfaceInfo.pnpVendorId;
                        modelInterface.PNPmodel = (int)gpibPciInterfaceInfo.pnpModel;
                        modelInterface.PNPsecId = (int)gpibPciInterfaceInfo.pnpSecId;
                        modelInterface.PNPprefix = (int)gpibPciInterfaceInfo.pnpSerialNumberPrefix;
                        modelInterface.PNPsn = gpibPciInterfaceInfo.pnpSerialNumber;
                        modelInterface.SerialNumber = modelInterface.GetInterfaceSerialNumber();
                        modelInterface.ModelNumber = modelInterface.GetInterfaceModelNumber();
                        interfaces.Add(modelInterface);
                    }
                }
            } catch (Exception e) {
                e.Handle(mLogger, "");
            }
            return interfaces.ToArray(); // may return empty but not null
        }

        /// <summary>
        /// Helper method to determine if a specific instance of an element is present in a collection of elements
        /// </summary>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent) {
            bool retVal = false;
            ModelInterfaceGpibPci goldenModel = interfaceToCheck as ModelInterfaceGpibPci;
            if (null != goldenModel) {
                foreach (var present in interfacesPresent) {
                    ModelInterfaceGpibPci pModel = present as ModelInterfaceGpibPci;
                    if (null != pModel && pModel.IsEquivalent(goldenModel)) {
                        retVal = true;
                        break;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Find available devices on given parent GPIB interface
        /// </summary>
        /// <param name="modelInterface">The parent interface for the devices to be detected</param>
        /// <returns>A collection of detected devices</returns>
        private IEnumerable<ModelDevice> FindAvailableDevices(ModelInterface modelInterface) {
            List<ModelDevice> devices = new List<ModelDevice>();

            IIORemoteClient sicl = _ioRemoteClientFactory.GetRemoteKeysightVisaClient() as IIORemoteClient;
            if (null != sicl) {
                int id = 0;
                try {
                sicl.SetUseKeysightVisa(true);
                int errno = 0;
                int j = 0;
                int j_max = 10;
                int millisecond_wait = 10;

                var sw = new Stopwatch();
                sw.Start();
                while (j < j_max) {
                    j++;
                    id = sicl.SiclOpen(modelInterface.SiclInterfaceId);
                    errno = sicl.SiclIgeterrno();
                    // a new connection was established, or connection failed for something other than the card being busy
                    if ((0 != id) || ((errno != 3) && (errno != 128))) {
                            break;
                    }
                    Thread.Sleep(millisecond_wait);
                }
                sw.Stop();
                var ms = sw.ElapsedMilliseconds;
                if (0 == id) {
                    mLogger.LogInformation("{0}: iopen({1}) returned error {2} after {3} milliseconds (tries={4})", "GpibPci.FindAvailableDevices", modelInterface.SiclInterfaceId,
                       errno, ms, j);
                } else {
                    errno = sicl.SiclItimeout(id, 2000);
                    int controller_busy = 0;
                    errno = sicl.SiclIgpibbusstatus(id, 1 /* I_GPIB_BUSPARM_CONTROLLER = 1*/, ref controller_busy);
                    if (errno == 0) {
                        var buffer = new byte[256];
                        buffer[0] = 31 /* DOCMD_INIT_FIND_DEVICE = 31*/;
                        buffer[1] = (byte)(buffer.Length / 256);
                        errno = sicl.SiclIcmd(id, 32 /* DOCMD_FIND_DEVICE = 32*/, ref buffer);
                        if (0 == errno) {
                            buffer[0] = 32 /* DOCMD_FIND_DEVICE = 32*/;
                            while ((errno = sicl.SiclIcmd(id, 32 /* DOCMD_FIND_DEVICE = 32*/, ref buffer)) == 0) {
                                int prim = buffer[3];
                                int prim_val = buffer[prim];
                                int sec = buffer[prim+1];
                                if (sec >= 255)
                                    sec = -1;
                     
                                var device = new ModelDeviceGpib(IoAgentModuleGpibPci.GetAgentId());
                                device.Parent = modelInterface;
                                device.ParentId = modelInterface.PersistentId;
                                device.PrimaryAddress = prim_val;
                                device.SecondaryAddress = sec;
                                device.VisaName = device.BuildVisaAddress();
                                device.SiclAddress = device.BuildSiclAddress();
                     
                                devices.Add(device);
                            }
                            if (errno != 20 /* CONNSL_ESNODEVICES = 20*/) {
                                mLogger.LogInformation("{0}: IfindCmdFind({1}) returned error {2}", "GpibPci.FindAvailableDevices", modelInterface.SiclInterfaceId, errno);
                            }
                            buffer[0] = 33 /* DOCMD_END_FIND_DEVICE = 33*/;
                            errno = sicl.SiclIcmd(id, 32, ref buffer);
                        } else if (errno != 20 /* CONNSL_ESNODEVICES = 20*/ && errno != 8/* CONNSL_ESNOTIMP - NOT_IMPLEMENTED*/) {
                                _DoCmdFindDeviceNotSupported = false;
                            mLogger.LogInformation($"{"GpibPci.FindAvailableDevices"}: IfindCmdOpen({ modelInterface.SiclInterfaceId }) returned error {errno}");
                        } else if (errno == 8 && _DoCmdFindDeviceNotSupported == false) {
                            _DoCmdFindDeviceNotSupported = true;
                            // IO agents may get recreated many times, so don't spam the log
                            mLogger.LogInformation($"{"GpibPci.FindAvailableDevices"}: DOCMD_FIND_DEVICE is not supported on { modelInterface.SiclInterfaceId } (SICL error {errno})");
                        }
                    } else {
                        mLogger.LogInformation($"{"GpibPci.FindAvailableDevices"}: igpibbusstatus({ modelInterface.SiclInterfaceId }) returned error {errno}");
                    }
                }
                } finally {
                    if (0 != id) {
                        sicl.SiclClose(id);
                    }
                    _ioRemoteClientFactory.UngetRemoteClient(sicl);
                }
            }

            return devices;
        }

        /// <summary>
        /// Is the given device present on the bus.
        /// Using SICL commands on the parent interface device
        /// </summary>
        /// <param name="device">The device to verify presence of</param>
        /// <param name="parentInterface">The device's parent interface</param>
        /// <param name="openSessionCount">Number of sessions open to the device</param>
        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface, out int openSessionCount) {
            bool retVal = false;
            openSessionCount = 0;
            ModelDeviceGpib modelDevice = device as ModelDeviceGpib;

            IIORemoteClient sicl = _ioRemoteClientFactory.GetRemoteKeysightVisaClient();
            if (null != sicl) {
                int id = 0;
                try {
                sicl.SetUseKeysightVisa(true);

                int iResult = 0;
                id = sicl.SiclOpen(parentInterface.SiclInterfaceId);
                if (id != 0) {
                    // verify existence
                    iResult = sicl.SiclItimeout(id, 2000);
                    var buffer = new int[2]; // device addresses are 32-bits wide
                    buffer[0] = modelDevice.PrimaryAddress;
                    buffer[1] = modelDevice.SecondaryAddress;
                    iResult = sicl.SiclIcmd(id, SICLConstants.I_ASYNC_GAS_SYSPRESENT, ref buffer);
                    if (iResult == 0 && buffer[0] != 0) {
                        openSessionCount = buffer[0];
                    } else {
                        buffer[0] = modelDevice.PrimaryAddress;
                        buffer[1] = modelDevice.SecondaryAddress;
                        iResult = sicl.SiclIcmd(id, 40, ref buffer);
                    }
                    if (iResult == 0)
                        retVal = buffer[0] != 0;
                }
                } finally {
                    if (id != 0) {
                        sicl.SiclClose(id);
                    }
                    _ioRemoteClientFactory.UngetRemoteClient(sicl);
                }
            }

            return retVal;
        }

        /// <summary>
        /// GPIB interface card bus address change
        /// </summary>
        private bool UpdateHardwareBusAddress(ModelInterface modelInterface) {
            ModelInterfaceGpibPci parentInterface = modelInterface as ModelInterfaceGpibPci;
            if (null == parentInterface) {
                return false;
            }

            bool retVal = true;
            IIORemoteClient sicl = _ioRemoteClientFactory.GetRemoteKeysightVisaClient() as IIORemoteClient;
            if (null != sicl) {
                sicl.SetUseKeysightVisa(true);
                // Connect to the net device via sicl
                int iResult = 0;
                int id = sicl.SiclOpen(modelInterface.SiclInterfaceId);
                iResult = sicl.SiclIgeterrno();
                if (id == 0) {
                    mLogger.LogInformation($"{"GpibPci.UpdateHardwareBusAddress"}: iopen({ modelInterface.SiclInterfaceId }) returned error {iResult}");
                    retVal = false;
                } else {
                    iResult = sicl.SiclItimeout(id, 2000);
                    int controller_busy = 0;
                    iResult = sicl.SiclIgpibbusstatus(id, 1 /* I_GPIB_BUSPARM_CONTROLLER = 1*/, ref controller_busy);
                    if (iResult == 0) {
                        var buffer = new int[1];
                        buffer[0] = parentInterface.BusAddress;
                        iResult = sicl.SiclIcmd(id, 131082, ref buffer);
                        if (iResult != 0) {
                            retVal = false;
                            mLogger.LogInformation($"{"GpibPci.UpdateHardwareBusAddress"}: DOCMD_GPIB_BUSADDR failed on { modelInterface.SiclInterfaceId } (SICL error {iResult})");
                        }
                    } else {
                        retVal = false;
                        mLogger.LogInformation($"{"GpibPci.UpdateHardwareBusAddress"}: igpibbusstatus({ modelInterface.SiclInterfaceId}) returned error {iResult}");
                    }
                    iResult = sicl.SiclClose(id);
                }
                _ioRemoteClientFactory.UngetRemoteClient(sicl);
            }

            return retVal;
        }

        /// <summary>
        /// GPIB interface card system controller state change
        /// </summary>
        private bool UpdateHardwareSysCtlState(ModelInterface modelInterface) {
            ModelInterfaceGpibPci parentInterface = modelInterface as ModelInterfaceGpibPci;
            if (null == parentInterface) {
                return false;
            }

            bool retVal = true;
            IIORemoteClient sicl = _ioRemoteClientFactory.GetRemoteKeysightVisaClient() as IIORemoteClient;
            if (null != sicl) {
                sicl.SetUseKeysightVisa(true);
                // Connect to the net device via sicl
                int iResult = 0;
                int id = sicl.SiclOpen(modelInterface.SiclInterfaceId);
                iResult = sicl.SiclIgeterrno();
                if (id == 0) {
                    mLogger.LogInformation($"{"GpibPci.UpdateHardwareSysCtlState"}: iopen({ modelInterface.SiclInterfaceId }) returned error {iResult}");
                    retVal = false;
                } else {
                    iResult = sicl.SiclItimeout(id, 2000);
                    int controller_busy = 0;
                    iResult = sicl.SiclIgpibbusstatus(id, 1 /* I_GPIB_BUSPARM_CONTROLLER = 1*/, ref controller_busy);
                    if (iResult == 0) {
                        var buffer = new int[1];
                        buffer[0] = parentInterface.SystemController ? 1 : 0;
                        iResult = sicl.SiclIcmd(id, 131092, ref buffer);
                        if (iResult != 0) {
                            retVal = false;
                            mLogger.LogInformation($"{"GpibPci.UpdateHardwareSysCtlState"}: DOCMD_GPIB_SYSCTL failed on { modelInterface.SiclInterfaceId } (SICL error {iResult})");
                        }
                    } else {
                        retVal = false;
                        mLogger.LogInformation($"{"GpibPci.UpdateHardwareSysCtlState"}: igpibbusstatus({ modelInterface.SiclInterfaceId }) returned error {iResult}");
                    }
                    iResult = sicl.SiclClose(id);
                }
                _ioRemoteClientFactory.UngetRemoteClient(sicl);
            }

            return retVal;
        }

        #endregion Support methods for GPIB PCI agent

        /// <summary>Add parameter store entries</summary>
        /// <param name="dataManager">The tulip non configuration data parameter list.</param>
        private void AddParamsEntry(NonconfigData dataManager) {
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }

        /// <summary>Add alias entries into the non configuration key store</summary>
        /// <param name="dataManager">The tulip non configuration data alias list.</param>
        private void AddTulipAliasEntry(NonconfigData dataManager) {
        }
    } // class HwConfigGpibPci
} // namespace ConnectionExpert.Server.Components.GpibPci
