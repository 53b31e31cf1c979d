/*
 * Serves as the configuration hook for remote serial interfaces reached over a LAN. It reports one
 * default interface and offers at most one device per interface, and only when that device is
 * statically defined. It verifies elements by probing them through a remote I/O client. Each of
 * the four discovery and presence checks runs through a replaceable delegate property, which falls
 * back to a private method of this class while unset. FindAvailableDevices calls VerifyElement,
 * which in turn calls the presence checks through those properties. Every probe borrows a client
 * from the factory and hands it back in a finally block.
 */
using System;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using ConnectionExpert.Server.Components.Shared;

namespace ConnectionExpert.Server.Components.RemoteAsrl
{
    public class HwConfigAsrlRemote : IConfigDll
    {
        /// <summary>
        /// These are the signatures for the replaceable checks, and the properties below default to
        /// this class's own private methods of the same shapes.
        /// </summary>
        public delegate ModelInterface[] GetAvailableInterfacesDelegate();
        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);
        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck);
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);

        /// <summary>
        /// AddParamsEntry passes this as the driver parameter value alongside the driver name.
        /// </summary>
        private const string _tulipDriverParams = null;

        /// <summary>
        /// The constructor supplies these and throws ArgumentNullException if any dependency is
        /// null. The logger is created from the logger factory rather than passed in.
        /// </summary>
        readonly IRegistryAccessor _registry;
        readonly INonconfigDataStore _nonconfigDataManager;
        readonly IIORemoteClientFactory _ioRemoteClientFactory;
        readonly ILogger mLogger;

        /// <summary>
        /// Each of these stays null until it is assigned or until its property is first read. On
        /// that first read the property stores the default method here.
        /// </summary>
        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
        private IsInterfacePresentDelegate _isInterfacePresentProc;
        private GetAvailableDevicesDelegate _getAvailableDevicesProc;
        private IsDevicePresentDelegate _isDevicePresentProc;

        public HwConfigAsrlRemote(
            IRegistryAccessor registry, 
            INonconfigDataStore ncDataManager, 
            IIORemoteClientFactory factory,
            ILoggerFactory loggerFactory)
        {
            if (registry == null)
                throw new ArgumentNullException("registry");

            if (ncDataManager == null)
                throw new ArgumentNullException("ncDataManager");

            if (factory == null)
                throw new ArgumentNullException("factory");

            if (loggerFactory == null)
                throw new ArgumentNullException("loggerFactory");

            _registry = registry;
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
            mLogger = loggerFactory.CreateLogger<HwConfigAsrlRemote>();
        }

        /// <summary>
        /// A read returns the assigned delegate. If none is assigned, it caches and returns
        /// FindAvailableInterfaces. Assigning null restores that default on the next read.
        /// </summary>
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

            set { _getAvailableInterfacesProc = value; }
        }

        /// <summary>
        /// This follows the same lazy default as above, falling back to IsInterfacePresent, and
        /// VerifyElement uses it for interfaces.
        /// </summary>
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

            set { _isInterfacePresentProc = value; }
        }

        /// <summary>
        /// This follows the same lazy default, falling back to FindAvailableDevices, and
        /// GetAvailableDevices uses it.
        /// </summary>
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

            set { _getAvailableDevicesProc = value; }
        }

        /// <summary>
        /// This follows the same lazy default, falling back to IsDevicePresent, and VerifyElement
        /// uses it for devices.
        /// </summary>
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

            set { _isDevicePresentProc = value; }
        }

        /// <summary>
        /// Both the agent id and the driver name come from static members of
        /// IoAgentModuleAsrlRemote, not from any instance state.
        /// </summary>
        public string AgentId
        {
            get { return IoAgentModuleAsrlRemote.GetAgentId(); }
        }

        public string TulipDriverName
        {
            get { return IoAgentModuleAsrlRemote.GetTulipDriverName(); }
        }

        /// <summary>
        /// These return fixed values: version 0, and false from initialization. Uninitialization
        /// does nothing.
        /// </summary>
        public int GetAgentVersion()
        {
            return 0;
        }

        public bool InitializeDll()
        {
            return false;
        }

        public void UninitializeDll()
        {
            // nothing
        }

        /// <summary>
        /// This calls whichever delegate the property currently holds, so replacing the delegate
        /// changes the result here.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ModelInterface> GetAvailableInterfaces()
        {
            return GetAvailableInterfacesProc();
        }

        public System.Collections.Generic.IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc(modelInterface);
        }

        /// <summary>
        /// Verification starts from Verified = true and Failed = true, so every path ends verified.
        /// Only a successful presence check clears Failed. Every other path leaves Failed set and
        /// writes a FailedReason.
        /// </summary>
        public void VerifyElement(ModelElement element)
        {
            element.Verified = true;
            element.Failed = true;

            if (element is ModelInterfaceAsrlRemote)
            {
                var intf = (element as ModelInterfaceAsrlRemote);
                if (IsInterfacePresentProc(intf))
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "The interface is not present";
                }
            }
            else if (element is ModelDeviceAsrlRemote)
            {
                // A device needs a parent that is a remote serial interface. A null parent and a
                // parent of another type both lead to the "not found" reason below.
                ModelInterfaceAsrlRemote parentInterface = null;
                var parentElement = element.Parent;

                if (parentElement != null)
                {
                    parentInterface = parentElement as ModelInterfaceAsrlRemote;
                }

                if (parentInterface != null)
                {
                    var device = element as ModelDeviceAsrlRemote;
                    if (IsDevicePresentProc(device, parentInterface))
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

        /// <summary>
        /// Every update is accepted without changing either element, and the method reports true.
        /// </summary>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }

        /// <summary>
        /// The result is always a one-element array holding a new interface with MainBoardNumber 0.
        /// No hardware is probed.
        /// </summary>
        private ModelInterface[] FindAvailableInterfaces()
        {
            var retVal = new System.Collections.Generic.List<ModelInterface>();

            // Create a new interface entry and default its ID
            var modelInterface = new ModelInterfaceAsrlRemote
            {
                MainBoardNumber = 0
            };

            retVal.Add(modelInterface);

            return retVal.ToArray();
        }

        private bool IsInterfacePresent(ModelInterface interfaceToCheck)
        {
            bool interfacePresent = false;

            // The client is declared outside the try so the finally block can hand it back even
            // when getting it or a SICL call throws. At that point it may still be null.
            IIORemoteClient ioRemoteClient = null;
            try
            {
                ioRemoteClient = _ioRemoteClientFactory.GetRemoteKeysightVisaClient();

                if (ioRemoteClient != null)
                {
                    // Parse LAN name syntax into CardName and relative PhysicalAddress.
                    var asrlRemoteInterface = interfaceToCheck as ModelInterfaceAsrlRemote;
                    if (asrlRemoteInterface != null)
                    {
                        // The card name is the text before the first '['; for "lan[host]" it is
                        // "lan". If '[' is missing or comes first, i is -1 or 0, the card name
                        // stays empty, and the card-open step is skipped. A null LANName throws,
                        // and the catch then returns false.
                        var lanAlias = asrlRemoteInterface.LANName;
                        var lanCardName = string.Empty;
                        int i = lanAlias.IndexOf("[");
                        if (i > 0)
                        {
                            lanCardName = lanAlias.Substring(0, i);
                        }

                        int remoteId = 0;
                        // When SICL is restarted it doesn't recognize that the hardware is there
                        // right away, so the LAN card is opened first to make it known.
                        if (lanCardName.Length > 0)
                        {
                            remoteId = ioRemoteClient.SiclOpen(lanCardName);
                        }

                        // A zero handle means the card open failed or was skipped. Otherwise the
                        // card is sent one control command carrying the value 2000 and is closed
                        // before the alias itself is opened.
                        if (remoteId != 0)
                        {
                            int[] parms = {2000};
                            ioRemoteClient.SiclIcmd(remoteId, 393224, ref parms);
                            ioRemoteClient.SiclClose(remoteId);
                        }

                        int siclErrorCode = 0;
                        remoteId = ioRemoteClient.SiclOpen(lanAlias);
                        // Only a positive handle counts as opened. Both type queries run, and the
                        // session is closed before their results are examined, so the handle is
                        // released whatever they return. The interface is present only when both
                        // queries return 0 and the interface type is 3.
                        if (remoteId > 0)
                        {
                            int intfType = 0;
                            int siclResult = ioRemoteClient.SiclIgetintftype(remoteId, ref intfType);
                            int sessType = 1;
                            int siclResult2 = ioRemoteClient.SiclIgetsesstype(remoteId, ref sessType);

                            ioRemoteClient.SiclClose(remoteId);

                            // Verify the target is truly there and is a remote serial interface
                            if ((siclResult == 0) &&
                                (siclResult2 == 0))
                            {
                                if (intfType == 3)
                                {
                                    interfacePresent = true;
                                }
                            }
                        }
                        else
                        {
                            // Failed to open the actual interface.
                            siclErrorCode = ioRemoteClient.SiclIgeterrno();
                            mLogger.LogInformation(string.Format("IsInterfacePresent: iopen('{1}') error = {0}", 
                                siclErrorCode, lanAlias));
                            mLogger.LogInformation(string.Format("                    {0}", 
                                ioRemoteClient.SiclIgeterrstr(siclErrorCode)));
                        }
                    }

                    // This summary is logged whenever a client was obtained. That includes an
                    // element that is not a remote serial interface, which is reported as not
                    // present.
                    string s = "is present";
                    if (!interfacePresent)
                        s = "not present";

                    mLogger.LogInformation(string.Format("{0}: {1}.", interfaceToCheck, s));
                }
            }
            catch (Exception e)
            {
                // Any exception, including one raised while getting the client, is logged and
                // reported as not present. The finally block still returns the client.
                mLogger.LogInformation(e.ToString(), "IoAgentAsrlRemote::InterfaceIsPresent");
                return false;
            }
            finally
            {
                _ioRemoteClientFactory.UngetRemoteClient(ioRemoteClient);
            }

            return interfacePresent;
        }

        /// <summary>
        /// Only an interface flagged DeviceStaticallyDefined yields a device. A null interface, an
        /// interface of another type, or an unflagged interface gives an empty array.
        /// </summary>
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            var availableDevices = new System.Collections.Generic.List<ModelDevice>();
            var remoteInterface = modelInterface as ModelInterfaceAsrlRemote;

            if ((remoteInterface != null) &&
                (remoteInterface.DeviceStaticallyDefined)) // presumes a 1-to-1 relationship between an IFace and this device.
            {
                // Parent and ParentId are set before the VISA and SICL addresses are built from
                // the new device.
                var newDevice = new ModelDeviceAsrlRemote();
                newDevice.Parent = modelInterface;
                newDevice.ParentId = modelInterface.PersistentId;
                newDevice.VisaName = newDevice.BuildVisaAddress();
                newDevice.SiclAddress = newDevice.BuildSiclAddress();

                // Double check that the device is talkable, if not then mark it that way
                var modelIF = remoteInterface.Clone();

                // VerifyElement writes Verified, Failed and FailedReason onto the object it
                // receives, here the result of Clone rather than the interface passed in. It
                // probes through IsInterfacePresentProc.
                VerifyElement(modelIF);

                // When the interface check fails, the device is still returned, but it is marked
                // unverified and failed.
                if (modelIF.Failed)
                {
                    newDevice.Verified = false; // FALSE TO TRY AGAIN
                    newDevice.Failed = true; // cant talk to board or device, arent there
                }

                availableDevices.Add(newDevice);
            }

            return availableDevices.ToArray();
        }

        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            bool devicePresent = false;

            var asrlDevice = device as ModelDeviceAsrlRemote;

            // No probe is made when the parent is already marked failed, when the device is not a
            // remote serial device, or when its VisaName is blank.
            if (parentInterface.Failed)
            {
                // Err, can't find the IFace!
                return false;
            }

            if (asrlDevice == null || String.IsNullOrWhiteSpace(asrlDevice.VisaName))
            {
                return false;
            }

            // There is no catch here, unlike in IsInterfacePresent, so an exception from the
            // client reaches the caller after the finally block returns the client.
            IIORemoteClient ioRemoteClient = null;
            try
            {
                ioRemoteClient = _ioRemoteClientFactory.GetRemoteKeysightVisaClient();
                if (ioRemoteClient != null)
                {
                    ioRemoteClient.SetUseKeysightVisa(true); // use Keysight VISA as the layer on top of SICL

                    int defRM = 0;
                    // The default resource manager must open with status 0 and a nonzero handle.
                    // Otherwise no query is made and the result stays false.
                    if (ioRemoteClient.ViOpenDefaultRM(out defRM) == 0)
                    {
                        if (defRM != 0)
                        {
                            var visaAddress = new System.Text.StringBuilder(device.VisaName, 1024);
                            // Presence rests only on whether this attribute query on the resource
                            // manager handle returns 0. The buffer starts out holding the device's
                            // VISA name, with a capacity of 1024.
                            int result = ioRemoteClient.ViGetAttribute(defRM, 268402739, ref visaAddress);
                            if (result == 0)
                            {
                                devicePresent = true;
                            }
                            else
                            {
                                // Device specifically addressed isnt present
                                var errStr = new System.Text.StringBuilder(1024);
                                ioRemoteClient.ViStatusDesc(defRM, result, ref errStr);
                                var errMsg = errStr.ToString();
                            }
                            // Close the session
                            ioRemoteClient.ViClose(defRM);
                        }
                    }
                }
            }
            finally
            {
                _ioRemoteClientFactory.UngetRemoteClient(ioRemoteClient);
            }

            return devicePresent;
        }

        /// <summary>
        /// This registers the name from TulipDriverName together with _tulipDriverParams on the
        /// given data object.
        /// </summary>
        private void AddParamsEntry(NonconfigData dataManager)
        {
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }

        private void AddTulipAliasEntry(NonconfigData dataManager)
        {
            // No aliases here.
        }
    }
}
