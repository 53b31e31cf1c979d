/*
 * Supplies the hardware-configuration side of the remote USB agent: it proposes one interface,
 * enumerates devices on it, and checks whether interfaces and devices answer through a remote I/O
 * client taken from the injected factory. Discovery and presence checks go through four
 * replaceable delegate properties that fall back lazily to the private methods, so
 * GetAvailableInterfaces, GetAvailableDevices and VerifyElement call whatever delegate is
 * installed. The private methods that obtain a remote client hand it back with UngetRemoteClient
 * once their SICL or VISA work is done. Several IConfigDll members return constants.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;

namespace ConnectionExpert.Server.Components.RemoteUsb
{
    /// <summary>
    /// This class provides agent specific hardware configuration for the USBRemote agent.
    /// This is needed so that the HwConfig module can work with all interface types.
    /// </summary>
    public class HwConfigUsbRemote : IConfigDll
    {
        /// <summary>
        /// Null parameter string that AddParamsEntry passes to AddTulipParam; as a const it cannot
        /// change at runtime.
        /// </summary>
        const string _tulipDriverParams = null;

        #region private data members
        /// <summary>
        /// Dependencies injected by the constructor; each is checked for null there, so the methods
        /// below use them without further checks.
        /// </summary>
        readonly IRegistryAccessor _registry;
        readonly INonconfigDataStore _nonconfigDataManager;

        readonly IIORemoteClientFactory _ioRemoteClientFactory;

        readonly ILogger mLogger;

        /// <summary>
        /// Backing fields for the four Proc properties; null means the getter installs the matching
        /// private method on its next read.
        /// </summary>
        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc;

        private IsInterfacePresentDelegate _isInterfacePresentProc;

        private GetAvailableDevicesDelegate _getAvailableDevicesProc;

        private IsDevicePresentDelegate _isDevicePresentProc;

        #endregion

        #region constructor(s)
        /// <summary>
        /// Initializes a new instance of the HwConfigUsbRemote class. 
        /// </summary>
        public HwConfigUsbRemote(IRegistryAccessor registry, INonconfigDataStore ncDataManager, IIORemoteClientFactory factory, ILoggerFactory loggerFactory)
        {
            // The dependencies are checked in order, and the first null one raises
            // ArgumentNullException naming that parameter, so no partly built instance is
            // returned.
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }
            if (ncDataManager == null)
            {
                throw new ArgumentNullException("ncDataManager");
            }
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }
            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            _registry = registry;
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            // Only the logger is kept; the logger factory itself is not stored.
            mLogger = loggerFactory.CreateLogger<HwConfigUsbRemote>();
        }
        #endregion

        #region Procs
        /// <summary>
        /// Gets or sets the GetAvailableInterfaces method which is the delegate for the 
        /// method which search for interfaces to be configured into the scope.
        /// </summary>
        public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
        {
            // Lazy default: the first read after construction, or after the setter stored null,
            // installs FindAvailableInterfaces, so this getter never returns null.
            get
            {
                if (_getAvailableInterfacesProc == null)
                    _getAvailableInterfacesProc = FindAvailableInterfaces;
                return _getAvailableInterfacesProc;
            }
            // Assigning a delegate replaces the routine used by GetAvailableInterfaces; assigning
            // null restores the default on the next read.
            set
            {
                _getAvailableInterfacesProc = value;
            }
        }

        /// <summary>
        /// Gets or sets the IsInterfacePresent method which is the delegate for the 
        /// method which indicates whether the specified interface is present to the system.
        /// </summary>
        public IsInterfacePresentDelegate IsInterfacePresentProc
        {
            // Same lazy default as GetAvailableInterfacesProc, falling back to IsInterfacePresent.
            get
            {
                if (_isInterfacePresentProc == null)
                    _isInterfacePresentProc = IsInterfacePresent;
                return _isInterfacePresentProc;
            }
            set
            {
                _isInterfacePresentProc = value;
            }
        }

        /// <summary>
        /// Gets or sets the GetAvailableDevices method which is the delegate for the method 
        /// which search for devices on the specified interface that may be configured
        /// and monitored through the scope.     
        /// </summary>
        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            // Same lazy default, falling back to FindAvailableDevices.
            get
            {
                if (_getAvailableDevicesProc == null)
                    _getAvailableDevicesProc = FindAvailableDevices;
                return _getAvailableDevicesProc;
            }
            set
            {
                _getAvailableDevicesProc = value;
            }
        }

        /// <summary>
        /// Gets or sets the IsDevicePresent method which is the delegate for the method 
        /// which indicates whether the specified device is present on the specified interface.
        /// </summary>
        public IsDevicePresentDelegate IsDevicePresentProc
        {
            // Same lazy default, falling back to IsDevicePresent.
            get
            {
                if (_isDevicePresentProc == null)
                    _isDevicePresentProc = IsDevicePresent;
                return _isDevicePresentProc;
            }
            set
            {
                _isDevicePresentProc = value;
            }
        }

        /// <summary>
        /// The proc that finds the parts of the available interfaces on the system.
        /// </summary>
        public delegate ModelInterface[] GetAvailableInterfacesDelegate();

        /// <summary>
        /// The proc that the detects if an interface is present on the system.
        /// </summary>
        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck);

        /// <summary>
        /// The proc that find the available device on a given interface.
        /// </summary>
        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);

        /// <summary>
        /// The proc that detects if a device is present on a interface. 
        /// </summary>
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);
        #endregion

        #region IConfigDll Members
        /// <seealso cref="ConnectionExpert.Server.Framework.IConfigDll"/>
        public string AgentId
        {
            // Both values come from static members of IoAgentModuleUsbRemote, so the config side
            // and the I/O agent read them from one place.
            get { return IoAgentModuleUsbRemote.GetAgentId(); }
        }

        /// <seealso cref="ConnectionExpert.Server.Framework.IConfigDll"/>
        public string TulipDriverName
        {
            get { return IoAgentModuleUsbRemote.GetTulipDriverName(); }
        }

        /// <seealso cref="ConnectionExpert.Server.Framework.IConfigDll"/>
        public int GetAgentVersion()
        {
            // Returns a fixed 0 regardless of state.
            return 0;
        }

        /// <seealso cref="ConnectionExpert.Server.Framework.IConfigDll"/>
        public bool InitializeDll()
        {
            // Returns false without doing any work; no field in this class depends on it being
            // called first.
            return false;
        }

        /// <seealso cref="ConnectionExpert.Server.Framework.IConfigDll"/>
        public void UninitializeDll()
        {
        }

        /// <see cref="ConnectionExpert.Server.Framework.IConfigDll"/>
        public IEnumerable<ModelInterface> GetAvailableInterfaces()
        {
            // Calls through the property, so a replaced delegate is used; with the default the
            // result is the single interface built by FindAvailableInterfaces.
            return GetAvailableInterfacesProc();
        }

        /// <seealso cref="ConnectionExpert.Server.Framework.IConfigDll"/>
        public IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface)
        {
            // The delegate receives the interface unchanged; the default returns an empty array
            // when no remote client is available or the interface is not a
            // ModelInterfaceUsbRemote.
            return GetAvailableDevicesProc(modelInterface);
        }

        /// <seealso cref="ConnectionExpert.Server.Framework.IConfigDll"/>
        public void VerifyElement(ModelElement element)
        {
            // The element starts out verified and failed; only a positive presence check below
            // clears Failed, so every other branch leaves it failed with a FailedReason.
            element.Verified = true;
            element.Failed = true;
            // Interfaces are checked through IsInterfacePresentProc, which by default opens the
            // interface's LANName over SICL.
            if (element is ModelInterfaceUsbRemote)
            {
                ModelInterfaceUsbRemote usbInterface = element as ModelInterfaceUsbRemote;
                if (IsInterfacePresentProc(usbInterface))
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "The interface is not present";
                }
            }
            else if (element is ModelDeviceUsbRemote)
            {
                // A device is checked only against a parent that is itself a
                // ModelInterfaceUsbRemote; a missing parent and a parent of another type both end
                // with the not-found reason.
                ModelInterfaceUsbRemote parentInterface = null;
                ModelElement parent = element.Parent;
                if (parent != null)
                {
                    parentInterface = parent as ModelInterfaceUsbRemote;
                }

                if (parentInterface != null)
                {
                    ModelDeviceUsbRemote usbDevice = element as ModelDeviceUsbRemote;
                    // The default IsDevicePresent also returns false when the parent interface is
                    // already marked Failed, so whether the interface was verified first affects
                    // the device's outcome.
                    if (IsDevicePresentProc(usbDevice, parentInterface))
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
                // Any other element type is rejected without contacting the remote client.
                element.FailedReason = "This is not a valid element for this agent.";
            }
        }

        /// <seealso cref="ConnectionExpert.Server.Framework.IConfigDll"/>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            // Returns true without comparing or copying any parameters.
            return true;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Performs no hardware query: it always returns an array of exactly one new
        /// ModelInterfaceUsbRemote with MainBoardNumber 0.
        /// </summary>
        private ModelInterface[] FindAvailableInterfaces()
        {
            List<ModelInterface> interfacesFound = new List<ModelInterface>();

            ModelInterfaceUsbRemote interfaceToAdd = new ModelInterfaceUsbRemote();
            interfaceToAdd.MainBoardNumber = 0;
            interfacesFound.Add(interfaceToAdd);

            return interfacesFound.ToArray();
        }

        private bool IsInterfacePresent(ModelInterface interfaceToCheck)
        {
            bool present = false;
            // The client is obtained before the type check; when the factory returns null the
            // interface is reported as not present.
            IIORemoteClient remoteClient = _ioRemoteClientFactory.GetRemoteKeysightVisaClient();

            if (remoteClient == null)
            {
                return present;
            }

            ModelInterfaceUsbRemote remoteInterface = interfaceToCheck as ModelInterfaceUsbRemote;
            if (remoteInterface != null)
            {
                try
                {
                    // LANName is used as the SICL resource string, and the part before the first
                    // "[" serves as a separate alias. For example "abc[x]" gives "abc", while a
                    // string that starts with "[" or has none gives an empty alias, and the alias
                    // step is skipped.
                    string resourceString = remoteInterface.LANName;

                    string accessString = String.Empty;
                    Int32 dashIndex = resourceString.IndexOf("[");
                    if (dashIndex > 0)
                    {
                        accessString = resourceString.Substring(0, dashIndex);
                    }

                    Int32 aliasHandle = 0;
                    if (accessString.Length > 0)
                    {
                        aliasHandle = remoteClient.SiclOpen(accessString);
                    }

                    // When the alias opened, its interface timeout is set to 2000 through
                    // SICL_ICMD_IFUTO and the alias is closed before the full resource string is
                    // opened.
                    if (aliasHandle != 0)
                    {
                        Int32[] userTimeout = new Int32[1] { 2000 };
                        remoteClient.SiclIcmd(aliasHandle, (Int32)SiclIoTimeoutSpec.SICL_ICMD_IFUTO, ref userTimeout);
                        remoteClient.SiclClose(aliasHandle);
                    }

                    // Only a positive session handle counts as opened; zero or a negative value
                    // goes to the errno branch.
                    Int32 sessionHandle = remoteClient.SiclOpen(resourceString);
                    if (sessionHandle > 0)
                    {
                        Int32 siclInterfaceType = 0;
                        Int32 siclResult = remoteClient.SiclIgetintftype(sessionHandle, ref siclInterfaceType);

                        Int32 siclSessionType = (Int32)SiclSessionType.SICL_SESSBUF;
                        Int32 siclConnectedResult = remoteClient.SiclIgetsesstype(sessionHandle, ref siclSessionType);

                        // The session is closed before the results are judged, so the handle is
                        // released whether or not the checks passed.
                        remoteClient.SiclClose(sessionHandle);

                        // Presence requires both queries to return 0 and the interface type to
                        // equal SICL_RPC; the session type read back matters only for its result
                        // code.
                        if ((siclResult == 0) && (siclConnectedResult == 0) && (siclInterfaceType == (Int32)SiclInterfaceType.SICL_RPC))
                        {
                            present = true;
                        }
                    }
                    else
                    {
                        // The error number is read but not stored, so present stays false.
                        remoteClient.SiclIgeterrno();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged at information level and reported as not present;
                    // the finally block still returns the client to the factory.
                    mLogger.LogInformation(ex.ToString(), "IoAgentUsbRemote::InterfaceIsPresent");
                    return false;
                }
                finally
                {
                    _ioRemoteClientFactory.UngetRemoteClient(remoteClient);
                }
                // Reached only when no exception occurred; logs the interface followed by "is
                // present" or "not present".
                string whatHappen = "is present";
                if (!present)
                {
                    whatHappen = "not present";
                }
                mLogger.LogInformation(String.Format("{0} {1}.", remoteInterface, whatHappen));
            }
            return present;

        }

        /// <summary>
        /// Enumerates devices on the interface's LANName with a SICL find sequence of open,
        /// repeated query and close. Each query reply is parsed into a ModelDeviceUsbRemote, which
        /// is then given its VISA and SICL addresses.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose code paths returning created objects", Justification = "Resources disposed in finally at end of method.")]
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            List<ModelDevice> modelDevices = new List<ModelDevice>();

            IIORemoteClient remoteClient = _ioRemoteClientFactory.GetRemoteKeysightVisaClient();

            // Without a remote client the result is an empty array.
            if (remoteClient == null)
            {
                return modelDevices.ToArray();
            }

            ModelInterfaceUsbRemote remoteInterface = modelInterface as ModelInterfaceUsbRemote;

            //cast to model visa remote interface and get a reference to the visa resource string. then go to compute the device list
            if (remoteInterface == null)
            {
                // The client is handed back here because the try/finally below, which normally
                // returns it, has not been entered yet.
                _ioRemoteClientFactory.UngetRemoteClient(remoteClient);
                return modelDevices.ToArray();
            }

            // To get around "errno = 0" bug, we need to set the KeysightVisa.dll instead of ViSACOM.dll
            remoteClient.SetUseKeysightVisa(true);

            // Declared outside the try so the finally block can tell whether SiclOpen produced a
            // handle that must be closed.
            Int32 iErrno = 0;

            Int32 iDevId = 0;

            try
            {
            iDevId = remoteClient.SiclOpen(remoteInterface.LANName);
            iErrno = remoteClient.SiclIgeterrno();
            // A zero handle means the open failed; the error number read just before is logged and
            // the result stays empty.
            if (iDevId == 0)
            {
                mLogger.LogInformation(String.Format("{0}: iopen({1}) returned error {2}",
                    "RemoteUsb.FindAvailableDevices", modelInterface.SiclInterfaceId.ToString(), iErrno.ToString()));
            }
            else
            {
                // Sets a timeout of 2000 on the device session; the returned code is overwritten
                // by the next command.
                iErrno = remoteClient.SiclItimeout(iDevId, 2000);

                // first do command open
                byte[] userBuffCmd = new byte[256];
                userBuffCmd[0] = (byte)SiclIfcFunction.SICL_ISIC_CMD_FIND_OPEN1;
                // 256 / 256 evaluates to 1.
                userBuffCmd[1] = (byte)(userBuffCmd.Length / 256);     // number of bytes to address to read back
                iErrno = remoteClient.SiclIcmd(iDevId, (Int32)SiclBufferCommand.SICL_ICMD_CMD_FIND, ref userBuffCmd);
                // Only after a successful find-open is the same buffer reused for queries; its
                // first byte is switched to FIND_QUERY and the rest still holds the previous
                // reply.
                if (iErrno == 0)
                {
                    userBuffCmd[0] = (byte)SiclIfcFunction.SICL_ISIC_CMD_FIND_QUERY;
                    // Each query fills userBuffCmd with one device record. The loop ends when the
                    // call returns 20; any other non-zero code is logged and stops the loop,
                    // keeping the devices already parsed.
                    while ((iErrno = remoteClient.SiclIcmd(iDevId, (Int32)SiclBufferCommand.SICL_ICMD_CMD_FIND, ref userBuffCmd)) != 20)
                    {
                        if (iErrno != 0)
                        {
                            mLogger.LogInformation(String.Format("{0}: IfindCmdFind({1}) returned error {2}",
                            "RemoteUsb.FindAvailableDevices", modelInterface.SiclInterfaceId.ToString(), iErrno.ToString()));
                            break;
                        }

                        // Byte 3 of the reply gives the offset where the identifier text starts;
                        // everything from there to the end of the 256-byte buffer is copied.
                        Int32 descStart = userBuffCmd[3];

                        byte[] resBuf = new byte[256]; // device identifier string buffer stored here

                        Array.Copy(userBuffCmd, descStart, resBuf, 0, userBuffCmd.Length - descStart);
                        // Decoded as UTF-8 with trailing NULs trimmed; the cut below at the first
                        // remaining NUL drops any bytes after the identifier's terminator.
                        String deviceIdentifier = string.Format("{0}", ASCIIEncoding.UTF8.GetString(resBuf).TrimEnd('\0'));

                        string trimmedString = string.Empty;
                        Int32 returnDelimiterIndex = deviceIdentifier.IndexOf("\0");
                        if (returnDelimiterIndex > 0)
                        {
                            trimmedString = deviceIdentifier.Substring(0, returnDelimiterIndex);
                        }
                        else
                        {
                            trimmedString = deviceIdentifier;
                        }

                        ModelDeviceUsbRemote deviceToAdd = new ModelDeviceUsbRemote();

                        // The identifier is split on "::". For example "V::M::S::I" gives VendorId
                        // V, ModelId M, SerialNumber S and UsbInterfaceNumber I, while "V::M::S"
                        // gives SerialNumber S and UsbInterfaceNumber "0".
                        Int32 firstColonIndex = trimmedString.IndexOf("::");
                        if (firstColonIndex > 0)
                        {
                            deviceToAdd.VendorId = trimmedString.Substring(0, firstColonIndex);
                        }
                        Int32 secondColonIndex = trimmedString.IndexOf("::", firstColonIndex + 2);
                        if (secondColonIndex > 0)
                        {
                            deviceToAdd.ModelId = trimmedString.Substring(firstColonIndex + 2, secondColonIndex - (firstColonIndex + 2));
                        }

                        Int32 thirdColonIndex = trimmedString.IndexOf("::", secondColonIndex + 2);
                        if (thirdColonIndex > 0)
                        {
                            deviceToAdd.SerialNumber = trimmedString.Substring(secondColonIndex + 2, thirdColonIndex - (secondColonIndex + 2));
                            deviceToAdd.UsbInterfaceNumber = trimmedString.Substring(thirdColonIndex + 2, trimmedString.Length - (thirdColonIndex + 2));
                        }
                        else
                        {
                            deviceToAdd.SerialNumber = trimmedString.Substring(secondColonIndex + 2, trimmedString.Length - (secondColonIndex + 2));
                            deviceToAdd.UsbInterfaceNumber = "0";
                        }

                        // Links the device to the interface it was found on, both by object and by
                        // PersistentId.
                        deviceToAdd.Parent = modelInterface;
                        deviceToAdd.ParentId = modelInterface.PersistentId;

                        // Both addresses are computed once here and stored on the device.
                        deviceToAdd.VisaName = deviceToAdd.BuildVisaAddress();
                        deviceToAdd.SiclAddress = deviceToAdd.BuildSiclAddress();

                        modelDevices.Add(deviceToAdd);

                    } // end while found more devices
                    // The find sequence is closed after the loop whether it ended on 20 or on an
                    // error; the result of the close is not checked.
                    userBuffCmd[0] = (byte)SiclIfcFunction.SICL_ISIC_CMD_FIND_CLOSE;
                    iErrno = remoteClient.SiclIcmd(iDevId, (Int32)SiclBufferCommand.SICL_ICMD_CMD_FIND, ref userBuffCmd);
                }
                else if (iErrno != 20)
                {
                    // A find-open that returns 20 is not logged; in both cases no devices are
                    // added.
                    mLogger.LogInformation(String.Format("{0}: IfindCmdOpen({1}) returned error {2}",
                            "RemoteUsb.FindAvailableDevices", modelInterface.SiclInterfaceId.ToString(), iErrno.ToString()));
                }
            }
            }
            finally
            {
                // Runs on every path once the try is entered, including exceptions: the session is
                // closed only if it was opened, and then the client is returned.
                if (iDevId != 0)
                {
                    remoteClient.SiclClose(iDevId);
                }
                _ioRemoteClientFactory.UngetRemoteClient(remoteClient);
            }

            return modelDevices.ToArray();
        }

        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            bool devicePresent = false;
            ModelDeviceUsbRemote remoteDevice = device as ModelDeviceUsbRemote;
            // A device that is not a ModelDeviceUsbRemote, a blank VisaName, or a parent already
            // marked Failed gives false without contacting the remote client; parentInterface is
            // dereferenced here, so it must not be null.
            if ((remoteDevice == null) || String.IsNullOrWhiteSpace(remoteDevice.VisaName) || parentInterface.Failed)
            {
                return false;
            }

            IIORemoteClient remoteClient = _ioRemoteClientFactory.GetRemoteKeysightVisaClient();

            if (remoteClient != null)
            {
                // Uses VISA calls: a default resource manager is opened first, and the device's
                // VisaName is then opened through it.
                remoteClient.SetUseKeysightVisa(true);
                Int32 iccid = 0;
                if (remoteClient.ViOpenDefaultRM(out iccid) == 0)
                {
                    if (iccid != 0)
                    {
                        Int32 resourceHandle = 0;
                        // The open timeout is 1000, raised to 5000 for statically defined devices.
                        Int32 timeout = 1000;
                        if (device.StaticallyDefined)
                        {
                            timeout = 5000;
                        }
                        // Success of ViOpen alone decides presence; the resource handle is closed
                        // at once, then the resource manager.
                        if (remoteClient.ViOpen(iccid, remoteDevice.VisaName, 0, timeout, out resourceHandle) == 0)
                        {
                            devicePresent = true;
                            remoteClient.ViClose(resourceHandle);
                        }
                        remoteClient.ViClose(iccid);
                    }
                }

                // The client is returned only when one was obtained; a null client means the
                // device is reported as not present.
                _ioRemoteClientFactory.UngetRemoteClient(remoteClient);
            }
            return devicePresent;
        }

        private void AddParamsEntry(NonconfigData dataManager)
        {
            // Registers the driver name with the null parameter string from _tulipDriverParams.
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }

        private void AddTulipAliasEntry(NonconfigData dataManager)
        {
            // Returns immediately without touching dataManager.
            return;
        }
        #endregion
    }
}
