/*
 * Finds the serial (COM) ports on the machine, turns each into an ASRL interface model, checks
 * configured interfaces and devices against what is present, and records a parameter entry in
 * non-config data. GetAvailableInterfaces runs a replaceable delegate that defaults to
 * FindAvailableInterfaces. That method reads port names from the SERIALCOMM registry key, then
 * opens COM0 through COM255 to find ports the registry did not list. Each port's settings are
 * parsed from the Windows Ports registry value by GetWindowsComPort. VerifyElement uses the same
 * enumeration and presence delegates, and IsDevicePresent calls back into VerifyElement on a clone
 * of the parent interface.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text.RegularExpressions;
using ConnectionExpert.Native;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using Connectivity.Common;
using Microsoft.Win32;

namespace ConnectionExpert.Server.Components.ASRL
{
    public class HwConfigAsrl : IConfigDll
    {
        /// <summary>
        /// Comma-separated parameter names that AddParamsEntry stores under the driver name in
        /// non-config data.
        /// </summary>
        private const string _tulipDriverParams = "LU,Name,Interface,NotUsed,PortNumber,SRQ,Flow";

        private INonconfigDataStore _nonconfigDataManager;
        
        private IIORemoteClientFactory _ioRemoteClientFactory;
        
        private readonly ILogger mLogger;

        private IServiceProvider mServiceProvider;

        /// <summary>
        /// Set only after a successful InitializeDll, so later calls on this instance neither add
        /// nor save the entry again and return false.
        /// </summary>
        private bool _tulipParmsInitialized;

        /// <summary>
        /// A null field means the built-in method is used: each getter fills it lazily, and a
        /// setter can substitute another lookup. Setting null restores the default on the next get.
        /// </summary>
        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
        private IsInterfacePresentDelegate _isInterfacePresentProc;
        private GetAvailableDevicesDelegate _getAvailableDevicesProc;
        private IsDevicePresentDelegate _isDevicePresentProc;

        public HwConfigAsrl(IServiceProvider serviceProvider, INonconfigDataStore ncDataManager, IIORemoteClientFactory factory, ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            // The logger category is IoAgentModuleAsrl, not this class, so this class's messages
            // are logged under that category.
            mLogger = loggerFactory.CreateLogger<IoAgentModuleAsrl>();
        }

        public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
        {
            get
            {
                if (_getAvailableInterfacesProc == null)
                {
                    _getAvailableInterfacesProc = FindAvailableInterfaces;
                }
                return _getAvailableInterfacesProc;
            }
            set
            {
                _getAvailableInterfacesProc = value;
            }
        }

        public IsInterfacePresentDelegate IsInterfacePresentProc
        {
            get
            {
                if (_isInterfacePresentProc == null)
                {
                    _isInterfacePresentProc = IsInterfacePresent;
                }
                return _isInterfacePresentProc;
            }
            set
            {
                _isInterfacePresentProc = value;
            }
        }

        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get
            {
                if (_getAvailableDevicesProc == null)
                {
                    _getAvailableDevicesProc = FindAvailableDevices;
                }
                return _getAvailableDevicesProc;
            }
            set
            {
                _getAvailableDevicesProc = value;
            }
        }

        public IsDevicePresentDelegate IsDevicePresentProc
        {
            get
            {
                if (_isDevicePresentProc == null)
                {
                    _isDevicePresentProc = IsDevicePresent;
                }
                return _isDevicePresentProc;
            }
            set
            {
                _isDevicePresentProc = value;
            }
        }

        public string AgentId
        {
            get
            {
                return IoAgentModuleAsrl.GetAgentId();
            }
        }

        public string TulipDriverName
        {
            get
            {
                return IoAgentModuleAsrl.GetTulipDriverName();
            }
        }

        /// <summary>
        /// Relative path under HKEY_LOCAL_MACHINE; each value's data is a device name, which
        /// FindAvailableInterfaces_Registry parses for its COM number.
        /// </summary>
        private string mSerialCommPath = @"HARDWARE\DEVICEMAP\SERIALCOMM";

        public int GetAgentVersion()
        {
            return 0;
        }

        /// <summary>
        /// Returns true only on the call that actually adds and saves the parameters. If the store
        /// or its data is null, the flag stays false, so a later call tries again.
        /// </summary>
        public bool InitializeDll()
        {
            bool lBResults = false;

            if (!_tulipParmsInitialized && _nonconfigDataManager != null)
            {
                NonconfigData lDataManager = _nonconfigDataManager.GetNonconfigData();
                if (lDataManager != null)
                {
                    AddParamsEntry(lDataManager);
                    _nonconfigDataManager.SaveNonconfigData(lDataManager);
                    lBResults = true;
                    _tulipParmsInitialized = true;
                }
            }
            return lBResults;
        }

        public void UninitializeDll()
        {
        }

        public IEnumerable<ModelInterface> GetAvailableInterfaces()
        {
            return GetAvailableInterfacesProc();
        }

        public IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc(modelInterface);
        }

        /// <summary>
        /// Verified is set at once and Failed starts true, so the element stays failed unless a
        /// positive check clears it. Checking an interface re-enumerates every port, which includes
        /// up to 256 open attempts. A device that is not found gets no FailedReason.
        /// </summary>
        public void VerifyElement(ModelElement element)
        {
            element.Verified = true;
            element.Failed = true;

            if (element is ModelInterfaceAsrl)
            {
                ModelInterfaceAsrl elementInterface = element as ModelInterfaceAsrl;
                IEnumerable<ModelInterface> interfacesPresent = GetAvailableInterfaces();
                if (IsInterfacePresentProc(elementInterface, interfacesPresent))
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "The interface is not present";
                }
            }
            else if (element is ModelDeviceAsrl)
            {
                // A device without a parent stays failed. A parent that is not ASRL is cast to
                // null, and the default IsDevicePresent then returns false.
                if (element.Parent != null && IsDevicePresentProc(element as ModelDeviceAsrl, element.Parent as ModelInterfaceAsrl))
                {
                    element.Failed = false;
                }
            }
            else
            {
                element.FailedReason = "This is not a valid element for this agent.";
            }
        }

        public delegate IEnumerable<ModelInterface> GetAvailableInterfacesDelegate();

        /// <summary>
        /// Always reports success; neither argument is read.
        /// </summary>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }

        /// <summary>
        /// Registry-listed ports are taken as they are, and only port numbers missing from that
        /// list are probed. Ports found by probing come first in the result, followed by all
        /// registry ports.
        /// </summary>
        private ModelInterface[] FindAvailableInterfaces()
        {
            var modelInterfaceList = new List<ModelInterface>();

            ModelInterfaceAsrl[] regSerialPorts = null;
            

            // Empty if the registry read failed, in which case every index from 0 to 255 is
            // probed.
            ModelInterface[] interfaces = FindAvailableInterfaces_Registry();
            if (interfaces.Length > 0)
            {
                regSerialPorts = new ModelInterfaceAsrl[interfaces.Length];
                for (int i = 0; i < interfaces.Length; i++)
                {
                    regSerialPorts[i] = interfaces[i] as ModelInterfaceAsrl;
                }
            }
            // Probe COM ports that were not listed in the registry
            for (int comIdx = 0; comIdx <= 255; comIdx++)
            {
                ModelInterfaceAsrl ma = null;
                if (regSerialPorts != null)
                {
                    // The match compares text, so a registry port whose number is "5" makes index
                    // 5 skip probing and opening.
                    ma = Array.Find(regSerialPorts, item => item.AsrlPortNumber == comIdx.ToString());
                }
                if (ma == null)
                {
                    string asrlName = String.Format(@"\\.\COM{0:d}", comIdx);

                    IntPtr invalidHandle = new IntPtr(0);
                    // Opening a port by its device path tests whether it exists without changing
                    // its settings. The handle is used only for this test.
                    IntPtr handle = GlobalObjectsNative.CreateFile(asrlName, 0, 0, invalidHandle, 3, 0, 0);
                    // A returned handle other than -1 counts as present. A failure with last error
                    // 5 also counts, so a port that cannot be opened here, for example one held by
                    // another process, is still reported.
                    if ((handle != new IntPtr(-1)) || (GlobalObjectsNative.GetLastError() == 5))
                    {
                        // Settings come from the registry, or from the defaults in
                        // GetWindowsComPort. The handle is closed only when the open succeeded.
                        ma = GetWindowsComPort(mLogger, comIdx.ToString());
                        modelInterfaceList.Add(ma);

                        if (handle != new IntPtr(-1))
                        {
                            GlobalObjectsNative.CloseHandle(handle);
                        }
                    }
                }
            }

            if (regSerialPorts != null)
            {
                modelInterfaceList.AddRange(regSerialPorts);
            }

            return modelInterfaceList.ToArray();
        }

        /// <summary>
        /// If the key is missing, OpenSubKey returns null and the loop throws. The catch logs the
        /// error, and any names collected before the failure are still parsed below. A name with no
        /// COM number adds no interface.
        /// </summary>
        private ModelInterface[] FindAvailableInterfaces_Registry()
        {
            List<string> interfaceNames = new List<string>();
            List<ModelInterface> interfaceList = new List<ModelInterface>();

            try
            {
                RegistryKey localMachine = Registry.LocalMachine;
                RegistryKey portsRegistryKey = localMachine.OpenSubKey(mSerialCommPath);
                foreach (string valueName in portsRegistryKey.GetValueNames())
                {
                    interfaceNames.Add(portsRegistryKey.GetValue(valueName).ToString());
                }
                // not closed: under Mono, closing a RegistryKey breaks the same key open in the parallel verifies of the other ports

            }
            catch (Exception ex)
            {
                mLogger.LogError("Failed to find available COMM interfaces from registry.");
                mLogger.LogError(ex.Message);
                // fall through and return an empty array list
            }

            foreach (string interfaceName in interfaceNames)
            {
                string portNumber = string.Empty;
                Regex portRegex = new Regex(@"COM(\d{1,3})");
                MatchCollection matches = portRegex.Matches(interfaceName);
                // The pattern has exactly one capture group, so Groups.Count is 2 on any match. A
                // name must contain exactly one "COM<digits>" occurrence: "COM12" gives "12", and
                // a name containing two COM numbers is ignored.
                if (matches.Count == 1 && matches[0].Groups.Count == 2)
                {
                    portNumber = matches[0].Groups[1].ToString();
                }
                if (!string.IsNullOrEmpty(portNumber))
                {
                    ModelInterfaceAsrl newInterface = GetWindowsComPort(mLogger, portNumber);
                    interfaceList.Add(newInterface);
                }
            }

            return interfaceList.ToArray();
        }

        private ModelInterface[] FindAvailableInterfaces_WMI()
        {
            List<ModelInterface> interfaceList = new List<ModelInterface>();

            List<string> interfaceNames = new List<string>();
            try
            {
                var searcher = new System.Management.ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSSerial_PortName");
                foreach (System.Management.ManagementObject queryObj in searcher.Get())
                {
                    interfaceNames.Add(queryObj["PortName"].ToString());
                }
            }
            catch (Exception ex)
            {
                mLogger.LogError("WMI failed to find available interfaces.");
                mLogger.LogError(ex.Message);

                // if WMI fails, then fall back to using the SerialPort class
                try
                {
                    interfaceNames.Clear();
                    interfaceNames.AddRange(SerialPort.GetPortNames());
                }
                catch (Exception ex2)
                {
                    mLogger.LogError("SerialPort class failed to find availabe interfaces.");
                    mLogger.LogError(ex2.Message);

                    // if the SerialPort class fails, return an empty list, there is no fallback
                    // leave the interfaceList an empty array list
                }
            }
            foreach (string interfaceName in interfaceNames)
            {
                string portNumber = string.Empty;
                Regex portRegex = new Regex(@"COM(\d{1,3})");
                MatchCollection matches = portRegex.Matches(interfaceName);
                if (matches.Count == 1 && matches[0].Groups.Count == 2)
                {
                    portNumber = matches[0].Groups[1].ToString();
                }
                if (!string.IsNullOrEmpty(portNumber))
                {
                    ModelInterfaceAsrl newInterface = GetWindowsComPort(mLogger, portNumber);
                    interfaceList.Add(newInterface);
                }
            }

            return interfaceList.ToArray();
        }

        /// <summary>
        /// Example: port "3" looks up value "COM3:"; with data "9600,n,8,1" the model gets VisaName
        /// and VisaInterfaceId "ASRL3", SiclInterfaceId "COM3", port and logical unit "3", baud
        /// 9600, parity NONE, data size 8, stop bits 1 and flow NONE. Any value used must have at
        /// least four comma-separated fields, or the indexing below throws. The format specifiers
        /// are applied to a string argument, so the port text is inserted unchanged.
        /// </summary>
        public static ModelInterfaceAsrl GetWindowsComPort(ILogger logger, string asrlPortNumber)
        {
            // The actual port name will be stored in the registry under HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows NT/CurrentVersion/Ports
            string portKey = string.Format(@"COM{0}:", asrlPortNumber);
            string portValue = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Ports", portKey, null);
            if (string.IsNullOrEmpty(portValue))
            {
                if (logger != null)
                {
                    logger.LogInformation(String.Format("There is no configuration item in registry for {0}. Use the default settings.", portKey));
                }
                portValue = "9600,n,8,1";
            }

            // The value for the port key will be a string comprized of the following data separated by commas
            // 0: baud rate
            // 1: parity - represented as a single character from the following: 'n', 'o', 'e', 'm', or 's'
            // 2: data size represented as a single digit from 5 through 8
            // 3: stop bits - represented as a single digit from the following: '1', '2', or '5'
            // 4: Optionally 3 options representing hardware flow/control saving and user specified ASRL string termination
            // 4.0 Hardware flow/control
            //     x = x-on/x-off
            //     p = hardware flow control
            // Format of portValue is expected to beL
            // baudrate,parity,datasize,stopbits[,xpn][,t]
            string[] portInfoArray = portValue.Trim().Split(',');

            ModelInterfaceAsrl asrlInterface = new ModelInterfaceAsrl();
            asrlInterface.VisaName = String.Format("ASRL{0:d}", asrlPortNumber);
            asrlInterface.VisaInterfaceId = asrlInterface.VisaName;
            asrlInterface.SiclInterfaceId = String.Format("COM{0:d}", asrlPortNumber);
            asrlInterface.AsrlPortNumber = String.Format("{0:d}", asrlPortNumber);
            asrlInterface.LogicalUnit = String.Format("{0:d}", asrlPortNumber);
            asrlInterface.AsrlBaudRate = portInfoArray[0];
            // Comparisons are case-sensitive, and a parity letter outside n, o, e, m and s leaves
            // AsrlParity at whatever the new model holds by default.
            if (portInfoArray[1] == "n")
            {
                asrlInterface.AsrlParity = "NONE";
            }
            else if (portInfoArray[1] == "o")
            {
                asrlInterface.AsrlParity = "ODD";
            }
            else if (portInfoArray[1] == "e")
            {
                asrlInterface.AsrlParity = "EVEN";
            }
            else if (portInfoArray[1] == "m")
            {
                asrlInterface.AsrlParity = "MARK";
            }
            else if (portInfoArray[1] == "s")
            {
                asrlInterface.AsrlParity = "SPACE";
            }
            asrlInterface.AsrlDataSize = portInfoArray[2];
            asrlInterface.AsrlStopBits = portInfoArray[3];
            // Only the fifth field is read: "9600,n,8,1,p" gives HARDWARE, "x" gives XON/XOFF, and
            // any other text or a missing field gives NONE.
            if (portInfoArray.Length >= 5)
            {
                if (portInfoArray[4] == "x")
                {
                    asrlInterface.AsrlHWFlowControl = "XON/XOFF";
                }
                else if (portInfoArray[4] == "p")
                {
                    asrlInterface.AsrlHWFlowControl = "HARDWARE";
                }
                else
                {
                    asrlInterface.AsrlHWFlowControl = "NONE";
                }
            }
            else
            {
                asrlInterface.AsrlHWFlowControl = "NONE";
            }

            return asrlInterface;
        }

        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent);

        /// <summary>
        /// Returns false for a non-ASRL argument or an empty list. Otherwise it stops at the first
        /// present ASRL interface that IsEquivalent accepts, so the result depends only on that
        /// method's notion of equality.
        /// </summary>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent)
        {
            bool retVal = false;

            ModelInterfaceAsrl checkInterface = interfaceToCheck as ModelInterfaceAsrl;
            if (checkInterface != null)
            {
                foreach (ModelInterface modelInterface in interfacesPresent)
                {
                    ModelInterfaceAsrl asrlInterface = modelInterface as ModelInterfaceAsrl;
                    if ((asrlInterface != null) && (asrlInterface.IsEquivalent(checkInterface)))
                    {
                        retVal = true;
                        break;
                    }
                }
            }

            return retVal;
        }

        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);

        /// <summary>
        /// Returns at most one device, and only when the interface is ASRL and marks its device as
        /// statically defined; otherwise it returns an empty array. Parent and ParentId are
        /// assigned before the VISA and SICL address builders are called.
        /// </summary>
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            var deviceList = new List<ModelDevice>();

            // Check for statically defined Devices
            ModelInterfaceAsrl iface = modelInterface as ModelInterfaceAsrl;
            if (iface != null && iface.DeviceStaticallyDefined)
            {
                ModelDeviceAsrl device = new ModelDeviceAsrl();
                device.Parent = modelInterface;
                device.ParentId = modelInterface.PersistentId;
                device.VisaName = device.BuildVisaAddress();
                device.SiclAddress = device.BuildSiclAddress();
                deviceList.Add(device);
            }

            return deviceList.ToArray();
        }

        // Determine whether the given Device exists on the hardware that is
        // attached to by the given Interface.
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);

        /// <summary>
        /// The parent is verified as a clone, so the Verified, Failed and FailedReason values that
        /// VerifyElement writes land on the copy, not on the caller's interface. The result is true
        /// only when the parent interface is present and DeviceStaticallyDefined is set, so nothing
        /// about the device itself is probed.
        /// </summary>
        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            bool devicePresent = false;

            ModelInterfaceAsrl ma = parentInterface as ModelInterfaceAsrl;
            ModelDeviceAsrl md = device as ModelDeviceAsrl;

            if (ma != null && md != null)
            {
                // Can't check if a statically defined device is there, so I just assert that it is
                // We can at least check for the parent interface being there.
                ModelElement interfaceClone = ma.Clone();
                // Takes the interface branch of VerifyElement, so this call does not come back
                // into IsDevicePresent.
                VerifyElement(interfaceClone);
                if (!interfaceClone.Failed)
                {
                    devicePresent = ma.DeviceStaticallyDefined;
                }
            }

            return devicePresent;
        }

        /// <summary>
        /// Adds parameters for populating the non-config data registry key.
        /// These parameters are used by the .Net Tulip Proxy driver.
        /// The tulip driver used for configuration of ASRL interfaces is a 
        /// partial  implementation of the .NET VISA driver.
        /// </summary>
        private void AddParamsEntry(NonconfigData dataManager)
        {
            // Uses the driver name reported by IoAgentModuleAsrl, which pairs with the fixed
            // parameter list held in _tulipDriverParams.
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }
    }
}
