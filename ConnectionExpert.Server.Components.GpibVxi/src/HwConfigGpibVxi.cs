using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Connectivity.Common;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;

namespace ConnectionExpert.Server.Components.GpibVxi
{
    /// <summary>
    /// VXI enet HW configuration dll
    /// </summary>
    public class HwConfigGpibVxi : IConfigDll
    {
        private readonly INonconfigDataStore _nonconfigDataManager;
        private readonly IIORemoteClientFactory _ioRemoteClientFactory;
        private readonly ILogger mLogger;

        /// <summary>
        /// A delegate type to be used as the GetAvailableInterfaces function.
        /// </summary>
        public delegate IEnumerable<ModelInterface> GetAvailableInterfacesDelegate(ModelInterface modelInterface);

        /// <summary>
        /// A delegate type to be used as the IsInterfacePresent function.
        /// </summary>
        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck);

        /// <summary>
        /// A delegate type to be used as the GetAvailableDevices function.
        /// </summary>
        public delegate IEnumerable<ModelDevice> GetAvailableDevicesDelegate(ModelInterface modelInterface);

        /// <summary>
        /// A delegate type to be used as the IsDevicePresent function.
        /// </summary>
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);

        private object hwLock;

        /// <summary>
        /// This structure is returned by CfgIoGpibVxi.getDeviceInfo
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct GpibVxiInfo
        {
            public UInt16 manufId;
            public UInt16 modelCode;
            public UInt16 devClass;
            public UInt16 addrSpace;
            public UIntPtr memOffset;
            public UIntPtr memSize;
            public UInt16 slotNumber;
            public UInt16 mainFrameLa;
            public UInt16 cmdrLa;

            [MarshalAs(UnmanagedType.I1)]
            bool immServ;

            public UInt16 gpibPAddr;
            public UInt16 gpibSAddr;
        };

        /// <summary>
        /// Initializes a new instance of HwConfigGpibVxi
        /// </summary>
        /// <param name="ncDataManager">The non-configurated data sore</param>
        /// <param name="factory">IIORemoteClientFactory</param>
        /// <param name="loggerFactory">ILoggerFactory</param>
        public HwConfigGpibVxi(INonconfigDataStore ncDataManager, IIORemoteClientFactory factory, ILoggerFactory loggerFactory)
        {
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            mLogger = loggerFactory.CreateLogger<HwConfigGpibVxi>();
            hwLock = new object();
        }

        /// <summary>
        /// AgentId - the Id of the agent that this DLL is configuring.
        /// </summary>
        public string AgentId
        {
            get
            {
                return IoAgentModuleGpibVxi.GetAgentId();
            }
        }

        /// <summary>
        /// TulipDriverName - the tulip driver name that is required for configuration.
        /// </summary>
        public string TulipDriverName
        {
            get
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// GetAgentVersion - return the version of the DLL. Use this to determine if the current DLL is compatible with
        /// the version of the Server. An exception will be thrown if the caller is a newer version.
        /// </summary>
        public int GetAgentVersion()
        {
            int AgentVersion = 0;

            return AgentVersion;
        }

        /// <summary>
        /// GetAvailableDevices - determines if there are any devices attached to a card.
        /// </summary>
        public IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc(modelInterface);
        }

        /// <summary>
        /// GetAvailableInterfaces - determines if there are any interfaces attaches.
        /// </summary>
        public IEnumerable<ModelInterface> GetAvailableInterfaces()
        {
            var interfaceToCheck = new ModelInterface();
            return GetAvailableInterfacesProc(interfaceToCheck);
        }

        /// <summary>
        /// GetAvailableInterfaces - determines if there are any interfaces attaches.
        /// </summary>
        public IEnumerable<ModelInterface> GetAvailableInterfaces(ModelInterface modelInterface)
        {
            return GetAvailableInterfacesProc(modelInterface);
        }

        /// <summary>
        /// GetAvailableInterfacesProc is set and reset to either the default function or the mock function
        /// </summary>
        public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
        {
            get
            {
                if (_getAvailableInterfacesProc == null)
                {
                    _getAvailableInterfacesProc = new GetAvailableInterfacesDelegate(FindAvailableInterfaces);
                }
                return _getAvailableInterfacesProc;
            }
            set
            {
                _getAvailableInterfacesProc = value;
            }
        }
        GetAvailableInterfacesDelegate _getAvailableInterfacesProc;

        /// <summary>
        /// InitializeDll is the method that is called after the constructor is called. Any initialization of the DLL should take place in this method.
        /// </summary>
        public bool InitializeDll()
        {
            bool dllInitialized = true;

            return dllInitialized;
        }

        /// <summary>
        /// UninitializeDll is the method that is called before the destructor is called. Any  Cleanup of the DLL should take place in this method.
        /// </summary>
        public void UninitializeDll()
        {
        }

        /// <summary>
        /// UpdateHardwareParameters is the method that is called for updating model parameters
        /// </summary>
        /// <param name="modelElement">the model element to update</param>
        public bool UpdateHardwareParameters(ModelElement modelElement, ModelElement updatedElement)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// VerifyElement is the method that is called to verify if a DLL model element exists
        /// </summary>
        /// <param name="element">The model element to update</param>
        public void VerifyElement(ModelElement element)
        {
            element.Verified = true;
            element.Failed = true;

            // if it is an interface
            if (element is ModelInterfaceGpibVxi)
            {
                ModelInterfaceGpibVxi intfc = element as ModelInterfaceGpibVxi;
                if (IsInterfacePresentProc(intfc) == true)
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "The interface is not present";
                }
            }

            // else if this is a device server
            else if (element is ModelDeviceGpibVxi)
            {
                // get the parent interface and if valid continue
                ModelInterfaceGpibVxi parentInterface = null;
                var gpibvxiParentElement = element.Parent;
                if (gpibvxiParentElement != null)
                {
                    parentInterface = gpibvxiParentElement as ModelInterfaceGpibVxi;
                }
                if (parentInterface != null)
                {
                    ModelDeviceGpibVxi device = element as ModelDeviceGpibVxi;
                    if (IsDevicePresentProc(device, parentInterface) == true)
                    {
                        element.Failed = false;
                    }
                    else
                    {
                        element.FailedReason = "This device is not present.";
                    }
                }
                else
                {
                    element.FailedReason = "The VISA interface for this device was not found.";
                }
            }
            else
            {
                element.FailedReason = "This is not a valid element for this agent.";
            }
        }


        #region Private functions

        /// <summary>
        /// FindAvailableInterface
        /// </summary>
        private IEnumerable<ModelInterface> FindAvailableInterfaces(ModelInterface modelInterface)
        {
            // create a list of available interface
            List<ModelInterface> interfaceList = new List<ModelInterface>();

            ModelInterfaceGpibVxi newInterface = new ModelInterfaceGpibVxi();
            ModelInterfaceGpibVxi modelInterfaceVxi = modelInterface as ModelInterfaceGpibVxi;
            if (modelInterfaceVxi != null)
            {
                newInterface.CmdModIntf = modelInterfaceVxi.CmdModIntf;
                newInterface.CmdModPrimAddr = modelInterfaceVxi.CmdModPrimAddr;
                interfaceList.Add(newInterface);
            }
            return interfaceList.ToArray();
        }

        /// <summary>
        /// IsInterfacePresentProc is set and reset to either the default function or the mock function
        /// </summary>
        public IsInterfacePresentDelegate IsInterfacePresentProc
        {
            get
            {
                if (_isInterfacePresentProc == null)
                {
                    _isInterfacePresentProc = new IsInterfacePresentDelegate(IsInterfacePresent);
                }
                return _isInterfacePresentProc;
            }
            set
            {
                _isInterfacePresentProc = value;
            }
        }
        IsInterfacePresentDelegate _isInterfacePresentProc;

        private bool IsInterfacePresent(ModelInterface interfaceToCheck)
        {
            bool isPresent = false;
            int vi = 0;
            IntPtr hand;
            int PA;

            var specificInterfaceToCheck = interfaceToCheck as ModelInterfaceGpibVxi;
            if (specificInterfaceToCheck != null)
            {
                //Setting up entire process in an execution thread will prevent the client from hanging in case of an unexpected hard error.
                var thread = new Thread(() =>
                {
                    lock (hwLock)
                    {
                        PA = Convert.ToInt32(specificInterfaceToCheck.CmdModPrimAddr);
                        hand = InitializeUnmanagedDll(specificInterfaceToCheck.CmdModIntf, PA);
                        if (hand != IntPtr.Zero)
                        {
                            OpenCfgDll(specificInterfaceToCheck.CmdModIntf, PA, out vi);
                            if (vi != 0)
                            {
                                isPresent = true;
                            }
                            CloseCfgDll(vi);
                            UninitializeUnManagedDll(hand);
                        }
                        return;
                    }
                })
                { IsBackground = true };
                thread.Start();
                int taskWaitTime = 10000;
                if (!thread.Join(taskWaitTime))
                {
                    mLogger.LogError(String.Format("{0}: {1} IsInterfacePresent task timed out.", "GpibVxi.IsInterfacePresent", interfaceToCheck.VisaName));
                }
            }
            return isPresent;
        }

        /// <summary>
        /// GetAvailableDevicesProc is set and reset to either the default function or the mock function
        /// </summary>
        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get
            {
                if (_getAvailableDevicesProc == null)
                {
                    _getAvailableDevicesProc = new GetAvailableDevicesDelegate(FindAvailableDevices);
                }
                return _getAvailableDevicesProc;
            }
            set
            {
                _getAvailableDevicesProc = value;
            }
        }
        GetAvailableDevicesDelegate _getAvailableDevicesProc;

        /// <summary>
        /// FindAvailableDevices
        /// </summary>
        private IEnumerable<ModelDevice> FindAvailableDevices(ModelInterface modelInterface)
        {
            int vi;
            ushort numDevs;
            GpibVxiInfo info;
            string method = "GpibVxi.FindAvailableDevices";
            List<ModelDevice> deviceList = new List<ModelDevice>();
            int err = 0;
            IntPtr hand;
            int PA;
            byte[] devArray = new byte[256];
            info = new GpibVxiInfo();
            var thread = new Thread(() =>
            {
                lock (hwLock)
                {
                    ModelInterfaceGpibVxi modelInterfaceVxi = modelInterface as ModelInterfaceGpibVxi;
                    if (modelInterfaceVxi == null)
                    {
                        mLogger.LogError("{0} Wrong interface type", method);
                        return;
                    }
                    PA = Convert.ToInt32(modelInterfaceVxi.CmdModPrimAddr);
                    hand = InitializeUnmanagedDll(modelInterfaceVxi.CmdModIntf, PA);
                    if (hand != IntPtr.Zero)
                    {
                        OpenCfgDll(modelInterfaceVxi.CmdModIntf, PA, out vi);
                        if (vi != 0)
                        {
                            err = GetDevices(vi, out numDevs, devArray);
                            if (err == 0)
                            {
                                for (int j = 0; j < numDevs; j++)
                                {
                                    err = GetDeviceInfo(vi, ref info, devArray[j]);
                                    if (err == 0)
                                    {
                                        ModelDeviceGpibVxi device = new ModelDeviceGpibVxi();
                                        device.Parent = modelInterface;
                                        device.ParentId = modelInterface.PersistentId;
                                        device.VxiLogicalAddress = devArray[j];
                                        device.VxiSlotNumber = info.slotNumber;
                                        device.VxiManufId = info.manufId;
                                        device.VxiModelCode = Convert.ToString(info.modelCode);
                                        device.VxiDevClass = info.devClass;
                                        device.VxiMainFrameLa = info.mainFrameLa;
                                        device.VisaName = device.BuildVisaAddress();
                                        device.VxiBus = 0;
                                        if (device.VxiDevClass == 2) // extended
                                        {
                                            device.AutoIdentify = true;
                                            device.VxiAutoIdEnable = true;
                                        }
                                        else
                                        {
                                            device.AutoIdentify = false;
                                            device.VxiAutoIdEnable = false;
                                        }
                                        deviceList.Add(device);
                                    }
                                }
                            }
                            CloseCfgDll(vi);
                        }
                        UninitializeUnManagedDll(hand);
                    }
                    return;
                }
            })
            { IsBackground = true };
            thread.Start();
            int taskWaitTime = 20000;
            if (!thread.Join(taskWaitTime))
            {
                mLogger.LogError(String.Format("{0}: {1} FindAvailableDevices task timed out.", method, modelInterface.VisaName));
                return new List<ModelDevice>();
            }
            return deviceList;
        }

        /// <summary>
        /// IsDevicePresentProc is set and reset to either the default function or the mock function
        /// </summary>
        public IsDevicePresentDelegate IsDevicePresentProc
        {
            get
            {
                if (_isDevicePresentProc == null)
                {
                    _isDevicePresentProc = new IsDevicePresentDelegate(IsDevicePresent);
                }
                return _isDevicePresentProc;
            }
            set
            {
                _isDevicePresentProc = value;
            }
        }
        IsDevicePresentDelegate _isDevicePresentProc;

        /// <summary>
        /// IsDevicePresent
        /// </summary>
        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            int vi;

            GpibVxiInfo info;
            string method = "GpibVxi.IsDevicePresent";
            bool isPresent = false;
            int err = 0;
            IntPtr hand;
            int PA;
            info = new GpibVxiInfo();
            var thread = new Thread(obj =>
            {
                lock (hwLock)
                {
                    ModelInterfaceGpibVxi gpibVxiInterface = parentInterface as ModelInterfaceGpibVxi;
                    if (gpibVxiInterface == null)
                    {
                        mLogger.LogError("{0} Wrong interface type", method);
                        return;
                    }
                    if (!(device is ModelDeviceGpibVxi))
                    {
                        mLogger.LogError("{0} Wrong device type", method);
                        return;
                    }
                    PA = Convert.ToInt32(gpibVxiInterface.CmdModPrimAddr);

                    ModelDeviceGpibVxi gpibVxiDevice = obj as ModelDeviceGpibVxi;
                    if (gpibVxiDevice != null)
                    {
                        hand = InitializeUnmanagedDll(gpibVxiInterface.CmdModIntf, PA);
                        if (hand != IntPtr.Zero)
                        {
                            OpenCfgDll(gpibVxiInterface.CmdModIntf, PA, out vi);
                            if (vi != 0)
                            {
                                err = GetDeviceInfo(vi, ref info, gpibVxiDevice.VxiLogicalAddress);
                                if (err == 0)
                                {
                                    ModelDeviceGpibVxi deviceToCheck = new ModelDeviceGpibVxi();
                                    deviceToCheck.Parent = gpibVxiInterface;
                                    deviceToCheck.ParentId = gpibVxiInterface.PersistentId;
                                    deviceToCheck.VxiLogicalAddress = gpibVxiDevice.VxiLogicalAddress;
                                    deviceToCheck.VxiSlotNumber = info.slotNumber;
                                    deviceToCheck.VxiManufId = info.manufId;
                                    deviceToCheck.VxiModelCode = Convert.ToString(info.modelCode);
                                    deviceToCheck.VxiDevClass = info.devClass;
                                    deviceToCheck.VxiMainFrameLa = info.mainFrameLa;
                                    deviceToCheck.VisaName = deviceToCheck.BuildVisaAddress();
                                    deviceToCheck.VxiBus = 0;
                                    if (deviceToCheck.VxiDevClass == 2) // extended
                                    {
                                        deviceToCheck.AutoIdentify = true;
                                        deviceToCheck.VxiAutoIdEnable = true;
                                    }
                                    else
                                    {
                                        deviceToCheck.AutoIdentify = false;
                                        deviceToCheck.VxiAutoIdEnable = false;
                                    }
                                    if (deviceToCheck.IsEquivalent(device))
                                    {
                                        isPresent = true;
                                    }
                                    else
                                    {
                                        mLogger.LogError(String.Format("{0}: {1} and {2} IsEquivalent is false ", method, gpibVxiDevice.VisaName, deviceToCheck.VisaName));
                                        mLogger.LogError(String.Format("New VxiSlotNumber {0}, Current VxiSlotNumber {1}", deviceToCheck.VxiSlotNumber, gpibVxiDevice.VxiSlotNumber));
                                        mLogger.LogError(String.Format("New VxiManufId {0}, Current VxiManufId {1}", deviceToCheck.VxiManufId, gpibVxiDevice.VxiManufId));
                                        mLogger.LogError(String.Format("New VxiModelCode {0}, Current VxiModelCode {1}", deviceToCheck.VxiModelCode, gpibVxiDevice.VxiModelCode));
                                        mLogger.LogError(String.Format("New VxiMainFrameLa {0}, Current VxiMainFrameLa {1}", deviceToCheck.VxiMainFrameLa, gpibVxiDevice.VxiMainFrameLa));
                                        mLogger.LogError(String.Format("New VxiLogicalAddress {0}, Current VxiLogicalAddress {1}", deviceToCheck.VxiLogicalAddress, gpibVxiDevice.VxiLogicalAddress));
                                        mLogger.LogError(String.Format("New VxiDevClass {0}, Current VxiDevClass {1}", deviceToCheck.VxiDevClass, gpibVxiDevice.VxiDevClass));
                                        mLogger.LogError(String.Format("New VxiBus {0}, Current VxiBus {1}", deviceToCheck.VxiBus, gpibVxiDevice.VxiBus));
                                    }
                                }
                                CloseCfgDll(vi);
                            }
                            else
                            {
                                mLogger.LogError(String.Format("{0}: {1} GetDeviceInfo failed ", method, gpibVxiDevice.VisaName));
                            }
                            UninitializeUnManagedDll(hand);
                        }
                    }
                    return;
                }
            })
            { IsBackground = true };
            thread.Start(device);
            int taskWaitTime = 20000;
            if (!thread.Join(taskWaitTime))
            {
                mLogger.LogError(String.Format("{0}: {1} IsDevicePresent task timed out.", method, device.VisaName));
            }

            return isPresent;
        }
        #endregion

        #region DLL import functions
        /// <summary>
        /// This method is used to initialize the underlying c++ dll so that 
        /// memory management can be done efficiently instead of load and unload the dll evertime 
        /// for load and other functions.
        /// </summary>
        /// <param name="cmdModIntf"></param>
        /// <param name="cmdModPrimAddr"></param>
        /// <returns>Handle to the underlying c++ dll.</returns>
        [DllImport("intfcfg\\CfgIoGpibVxi.dll", EntryPoint = "initializeDll", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern IntPtr InitializeUnmanagedDll(string cmdModIntf, int cmdModPrimAddr);

        /// <summary>
        /// This method is used to uninitalize the underlying c++ dll after use so that all the memory that
        /// it holds can be released efficiently.
        /// </summary>
        /// <param name="handle">The handle to the c++ dll.</param>
        /// <returns>Returns 0</returns>
        [DllImport("intfcfg\\CfgIoGpibVxi.dll", EntryPoint = "uninitializeDll", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int UninitializeUnManagedDll(IntPtr handle);

        /// <summary>
        /// This opens the connection to the GPIB interface.
        /// This must be called before the GetDevicesnGetDeviceInfo functions can be used.
        /// </summary>
        /// <param name="cmdModIntf">The string used to communicate with the GPIB LAN bridge; e.g.,
        /// the actual IP address of the bridge.</param>
        /// <param name="cmdModPrimAddr">This is the primary address of the bridge. It usually is 9.</param>
        /// <param name="vi">A local vi is returned; this is used as the handle for LAN communications 
        /// with the GPIB LAN bridge.</param>
        /// <returns>If vi is 0 then the open failed so IO not possible.</returns>
        [DllImport("intfcfg\\CfgIoGpibVxi.dll", EntryPoint = "openGpibVxi", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int OpenCfgDll(string cmdModIntf, int cmdModPrimAddr, out int vi);

        /// <summary>
        /// This method closed the connection to the GPIB bridge instrument.
        /// </summary>
        /// <param name="vi">The vi iss the handle that was returned by OpenCfgDll.</param>
        [DllImport("intfcfg\\CfgIoGpibVxi.dll", EntryPoint = "closeGpibVxi", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern void CloseCfgDll(int vi);

        /// <summary>
        /// Gets the version from the underlying c++ dll.
        /// </summary>
        /// <returns>Version in integer format.</returns>
        [DllImport("intfcfg\\CfgIoGpibVxi.dll", EntryPoint = "getVersion", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int GetVersion();

        /// <summary>
        /// Sends a query to the GPIB bridge then interprets the response into a list a usable VXI 
        /// instruments available on the GPIB bus.
        /// </summary>
        /// <param name="vi">The handle for communications with the GPIB bridge.</param>
        /// <param name="numDevs">The number of devices found on the GPIB bus
        /// that also respond to VXI address query commands.</param>
        /// <param name="devArray">This is set to 256 to allow space for all possible addresses.
        /// The response from the GPIB LAN bridge is a
        /// list of VXI addresses for the instruments that are available
        /// on the GPIB bus.</param>
        [DllImport("intfcfg\\CfgIoGpibVxi.dll", EntryPoint = "getDevices", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int GetDevices(int vi, out ushort numDevs, byte[] devArray);

        /// <summary>
        /// Gets additional information about the desired instrument.
        /// </summary>
        /// <param name="vi">The handle for communications with the GPIB LAN bridge.</param>
        /// <param name="info">The information about an instrument uses the VXI addressing scheme.
        /// The info parameter has a structure that matches the VisaAgent, GpibVxiInfo structure.</param>
        /// <param name="devLA">The VXI instrument's logical address; VXI addresses are logical 
        /// addresses in the range 0-255.</param>
        [DllImport("intfcfg\\CfgIoGpibVxi.dll", EntryPoint = "getDeviceInfo", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int GetDeviceInfo(int vi, ref GpibVxiInfo info, int devLA);
        #endregion
    }
}
