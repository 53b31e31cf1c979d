/*
 * Implements the USB agent's IConfigDll. It reports one USB interface, lists the devices found
 * under the registry's UsbDevicePnPInfo key, and verifies model elements against those lists.
 * Device listing goes through a replaceable delegate that defaults to the registry reader, so
 * GetAvailableDevices and VerifyElement both use whichever delegate is set. InitializeDll writes
 * this driver's parameter list into the nonconfig data once. A P/Invoke into a native helper is
 * used only by an obsolete enumeration method.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.ServerComponents.Usb
{
    public class HwConfigUsb : IConfigDll
    {
    /// <summary>
    /// Parameter list that AddParamsEntry stores under this driver's name during InitializeDll.
    /// </summary>
    private const string _tulipDriverParams = "LU,Name,Interface,Slot,BusAddr,TimeoutCPRThreshold";

    private readonly IRegistryAccessor _registry;
    private readonly INonconfigDataStore _nonconfigDataManager;
    private readonly ILogger mLogger;
    /// <summary>
    /// Set only after the nonconfig data has been saved, so a call that found no data lets a later
    /// call try again.
    /// </summary>
    private bool _tulipParmsInitialized;

        #region constructor
        public HwConfigUsb(IRegistryAccessor registry, INonconfigDataStore nonconfigDataManager, ILoggerFactory loggerFactory)
        {
          if (registry == null)
            throw new ArgumentNullException("registry");
          if (nonconfigDataManager == null)
            throw new ArgumentNullException("nonconfigDataManager");
          if (loggerFactory == null)
            throw new ArgumentNullException("loggerFactory");

          _registry = registry;
          _nonconfigDataManager = nonconfigDataManager;
          mLogger = loggerFactory.CreateLogger<HwConfigUsb>();
        }
        #endregion

        #region Globals

        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);

        private GetAvailableDevicesDelegate _getAvailableDevicesProc = null;

        /// <summary>
        /// Reading this while it is unset, or after it was set to null, installs the registry
        /// reader, so the getter never returns null.
        /// </summary>
        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get
            {
                if (_getAvailableDevicesProc == null)
                {
                    _getAvailableDevicesProc = GetConfiguredUsbTmcDevicesFromRegistry;
                }

                return _getAvailableDevicesProc;
            }

            set { _getAvailableDevicesProc = value; }
        }

        #endregion

        #region Properties

        public string AgentId
        {
            get { return IoAgentModuleUsb.GetAgentId(); }
        }

        public string TulipDriverName
        {
            get { return IoAgentModuleUsb.GetTulipDriverName(); }
        }

        #endregion

        #region Public Methods

        public int GetAgentVersion()
        {
            return 0;
        }

        public bool InitializeDll()
        {
            // retVal is never changed, so the method returns false whether or not the parameters
            // were written.
            var retVal = false;

            if (!_tulipParmsInitialized && _nonconfigDataManager != null)
            {
                var nonconfigData = _nonconfigDataManager.GetNonconfigData();
                if (nonconfigData != null)
                {
                    AddParamsEntry(nonconfigData);

                    _nonconfigDataManager.SaveNonconfigData(nonconfigData);
                    _tulipParmsInitialized = true;
                }
            }

            return retVal;
        }

        public void UninitializeDll()
        {
        }

        public IEnumerable<ModelInterface> GetAvailableInterfaces()
        {
            // Exactly one interface, carrying this agent's id and driver name; VerifyElement
            // compares elements against its AgentName.
            var mi = new ModelInterfaceUsb()
            {
                AgentName = AgentId,
                TulipDriverName = TulipDriverName
            };

            return new[] { mi };
        }

        public IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc(modelInterface);
        }

        public void VerifyElement(ModelElement element)
        {
            // Every element starts out failed and has Failed cleared only on a match. For example,
            // a ModelDeviceUsb whose parent is a ModelInterfaceUsb and which IsEquivalent to one
            // registry device ends with Verified true and Failed false, while an element of any
            // other type stays failed and gets a reason.
            element.Verified = true;
            element.Failed = true;

            if (element is ModelInterfaceUsb)
            {
                // Determine if this interface is in the node tree
                var present = GetAvailableInterfaces();
                var usbTmcInterface = element as ModelInterfaceUsb;
                foreach (var nt in present)
                {
                    // Matches on AgentName alone, and since the single available interface carries
                    // this agent's id, any USB interface with that id passes.
                    if (usbTmcInterface.AgentName == nt.AgentName)
                    {
                        usbTmcInterface.Failed = false;
                        break;
                    }
                }

                if (usbTmcInterface.Failed)
                {
                    usbTmcInterface.FailedReason = "Interface is not present";
                }
            }
            else if (element is ModelDeviceUsb)
            {
                var usbTmcModel = element as ModelDeviceUsb;
                // The registry list is read through the parent interface; a device without a
                // ModelInterfaceUsb parent stays failed and is never looked up.
                var interfaceKey = element.Parent as ModelInterfaceUsb;
                if (interfaceKey != null)
                {
                    var tmcs = GetAvailableDevices(interfaceKey);
                    foreach (var t in tmcs)
                    {
                        var devUsbTmc = t as ModelDeviceUsb;
                        if (devUsbTmc == null)
                            continue;
                        // IsEquivalent decides presence; delegate entries that are not
                        // ModelDeviceUsb are skipped.
                        if (usbTmcModel != null && usbTmcModel.IsEquivalent(devUsbTmc))
                        {
                            usbTmcModel.Failed = false;
                            break;
                        }
                    }

                    if (usbTmcModel.Failed)
                    {
                        usbTmcModel.FailedReason = "This device is not present.";
                    }
                }
                else
                {
                    usbTmcModel.FailedReason = "The VISA interface for this device was not found.";
                }
            }
            else
            {
                element.FailedReason = "This is not a valid element for this agent.";
            }
        }

        /// <summary>
        /// Returns true without touching either element.
        /// </summary>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Each subkey of UsbDevicePnPInfo describes one device. It becomes a ModelDeviceUsb only
        /// when VendorID, ProductID and SerialNumber are all non-empty, and InterfaceNumber
        /// defaults to "0".
        /// </summary>
        private ModelDevice[] GetConfiguredUsbTmcDevicesFromRegistry(ModelInterface modelInterface)
        {
            var devices = new List<ModelDevice>();
            try
            {
                if (_registry != null)
                {
                    // Opened relative to the injected accessor; a null key yields an empty array.
                    using (var regKey = _registry.OpenSubkey("UsbDevicePnPInfo"))
                    {
                        if (regKey != null)
                        {
                            foreach (var key in regKey.GetSubKeyNames())
                            {
                                using (IRegistryAccessor serialNoKey = regKey.OpenSubkey(key))
                                {
                                    if (serialNoKey != null)
                                    {
                                        var venid = serialNoKey.GetValue("VendorID", String.Empty);
                                        var prodid = serialNoKey.GetValue("ProductID", String.Empty);
                                        var serial = serialNoKey.GetValue("SerialNumber", String.Empty);
                                        var intfNum = serialNoKey.GetValue("InterfaceNumber", "0");

                                        if (venid != String.Empty && prodid != String.Empty && serial != String.Empty)
                                        {
                                            var device = new ModelDeviceUsb();
                                            if (modelInterface != null)
                                            {
                                                // With a null interface, the devices get no parent
                                                // id or parent link.
                                                device.ParentId = modelInterface.PersistentId;
                                                device.Parent = modelInterface;
                                            }

                                            device.VendorId = venid;
                                            device.ModelId = prodid;
                                            device.SerialNumber = serial;
                                            device.UsbInterfaceNumber = intfNum;

                                            // Registry entries are reported as already verified
                                            // and present.
                                            device.Failed = false;
                                            device.Verified = true;
                                            devices.Add(device);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and the devices gathered before it are still returned,
                // so a failure can give a partial or empty list.
                mLogger.LogInformation(String.Format("{0}: exception: {1}", "GetConfiguredUsbTmcDevicesFromRegistry", e.ToString()));
            }
            return devices.ToArray();
        }

        private void AddParamsEntry(NonconfigData dataManager)
        {
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }

        private void AddTulipAliasEntry(NonconfigData dataManager)
        {
            // No-op - No need for the alias mapping for USB.
        }
        #endregion

        /// <summary>
        /// Native export that returns a string array marshalled from a SAFEARRAY of BSTRs; only the
        /// obsolete method below calls it.
        /// </summary>
        [DllImport("aUsbHelper.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void iptEnumerateAllUSBTMCDevices([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] ManagedStringArray);

        [Obsolete]
        public static Dictionary<string, string> GetConfiguredUsbTmcDevicesFromUsbHelperIpt()
        {
            string[] tmcEntriesStringArray = null;
            iptEnumerateAllUSBTMCDevices(out tmcEntriesStringArray);

            // Keys are lowercased copies of each entry under a case-insensitive comparer, and
            // values keep the original text; two entries that differ only in case make Add throw.
            var ret = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string str in tmcEntriesStringArray)
            {
                ret.Add(str.ToLowerInvariant(), str);
            }

            return ret;
        }
    }
}
