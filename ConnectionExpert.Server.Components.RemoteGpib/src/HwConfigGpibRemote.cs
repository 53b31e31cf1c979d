/****************************************************************************
** CLASS: HwConfigGpibRemote
*/
using System;
using System.Collections.Generic;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using ConnectionExpert.Server.Components.GPIB;

namespace ConnectionExpert.Server.Components.RemoteGpib
{
    /// <summary>
    /// Configuration agent for remote GPIB: it reports one remote GPIB interface, discovers and
    /// verifies devices on it through a remote VISA/SICL client taken from the factory and handed
    /// back with UngetRemoteClient, and registers its driver parameters in nonconfig data.
    /// </summary>
    public class HwConfigGpibRemote : IConfigDll
    {
        #region private members
        /// <summary>
        /// Comma-separated field names passed unchanged to AddTulipParam under TulipDriverName.
        /// </summary>
        private const string _tulipDriverParams = "LU,Name,Interface,Slot_not_used,BusAddr_not_used,LocalLANName,Hostname,RemoteSiclIntf";
        private readonly IRegistryAccessor _registry;
        private readonly INonconfigDataStore _nonconfigDataManager;
        private readonly IIORemoteClientFactory _ioRemoteClientFactory;
        private readonly ILogger mLogger;
        /// <summary>
        /// Set only after the parameters were saved, so InitializeDll writes them at most once per
        /// instance and tries again later if the nonconfig data could not be read.
        /// </summary>
        private bool _tulipParmsInitialized = false;

        #endregion

        /// <summary>
        /// Every dependency is required; a null argument throws before any field is assigned.
        /// </summary>
        public HwConfigGpibRemote(IRegistryAccessor registry, INonconfigDataStore ncDataManager, IIORemoteClientFactory factory, Connectivity.Common.ILoggerFactory loggerFactory)
        {
            if (registry == null)
            {
				throw new ArgumentNullException( nameof( registry ) );
			}
            if (ncDataManager == null)
            {
				throw new ArgumentNullException( nameof( ncDataManager ) );
            }
            if (factory == null)
            {
				throw new ArgumentNullException( nameof( factory ) );
            }

			if (loggerFactory == null)
			{
				throw new ArgumentNullException( nameof( loggerFactory ) );
			}

            _registry = registry;
            _nonconfigDataManager = ncDataManager;
            _ioRemoteClientFactory = factory;
			this.mLogger = loggerFactory.CreateLogger<HwConfigGpibRemote>();
        }

        #region properties

        private GetAvailableInterfacesDelegate _getAvailableInterfacesProc = null;
        /// <summary>
        /// Falls back lazily to FindAvailableInterfaces; assigning another delegate replaces the
        /// search, and assigning null restores the default on the next read. The three properties
        /// below follow the same pattern with their own default methods.
        /// </summary>
        public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
        {
            get
            {
                if (_getAvailableInterfacesProc == null)
                    _getAvailableInterfacesProc = new GetAvailableInterfacesDelegate(FindAvailableInterfaces);
                return _getAvailableInterfacesProc;
            }
            set
            {
                _getAvailableInterfacesProc = value;
            }
        }

        private IsInterfacePresentDelegate _isInterfacePresentProc = null;
        public IsInterfacePresentDelegate IsInterfacePresentProc
        {
            get
            {
                if (_isInterfacePresentProc == null)
                    _isInterfacePresentProc = new IsInterfacePresentDelegate(IsInterfacePresent);
                return _isInterfacePresentProc;
            }
            set
            {
                _isInterfacePresentProc = value;
            }
        }

        private GetAvailableDevicesDelegate _getAvailableDevicesProc = null;
        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get
            {
                if (_getAvailableDevicesProc == null)
                    _getAvailableDevicesProc = new GetAvailableDevicesDelegate(FindAvailableDevices);
                return _getAvailableDevicesProc;
            }
            set
            {
                _getAvailableDevicesProc = value;
            }
        }

        private IsDevicePresentDelegate _isDevicePresentProc = null;
        public IsDevicePresentDelegate IsDevicePresentProc
        {
            get
            {
                if (_isDevicePresentProc == null)
                    _isDevicePresentProc = new IsDevicePresentDelegate(IsDevicePresent);
                return _isDevicePresentProc;
            }
            set
            {
                _isDevicePresentProc = value;
            }
        }

        /// <summary>
        /// Both values come from static methods of IoAgentModuleGpibRemote, so this agent and the
        /// module report the same id and driver name.
        /// </summary>
        public string AgentId
        {
            get { return IoAgentModuleGpibRemote.GetAgentId(); }
        }

        public string TulipDriverName
        {
            get { return IoAgentModuleGpibRemote.GetTulipDriverName(); }
        }
        #endregion

        #region IConfigDll functions
        public int GetAgentVersion()
        {
            return 0;
        }

        public bool InitializeDll()
        {
            // The result is false on every path; the work of this method is the one-time change to
            // the nonconfig data.
            const bool  returnValue = false;

            //There is no hardware associated for this DLL.
            //Instead of calling the FindHardwareMainBoards(), which
            //return the hardware associated with this DLL and if it's
            //all found, it used to register a TulipDriver for each
            //instrument.  Now it will write the TulipDriver entry
            //into the NonconfigData.
            //Now the sysconfig can get all the TulipAlias from agents rather than
            //send sicl asks for all interfaces to see if the interface is already configured.
            if (!_tulipParmsInitialized && _nonconfigDataManager != null)
            {
                // The same object is read, extended and saved back; if the read gives null,
                // nothing is saved and the flag stays false.
                var nonConfigData = _nonconfigDataManager.GetNonconfigData();
                if (nonConfigData != null)
                {
                    AddParamsEntry(nonConfigData);
                    _nonconfigDataManager.SaveNonconfigData(nonConfigData);
                   _tulipParmsInitialized = true;
                }
            }
            return returnValue;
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
        /// Every element starts as verified and failed, and only a successful presence check clears
        /// Failed; every other outcome leaves Failed true and sets a FailedReason.
        /// </summary>
        public void VerifyElement(ModelElement element)
        {
            element.Verified = true;
            element.Failed = true;

            if (element is ModelInterfaceGpibRemote)
            {
                var iFace = element as ModelInterfaceGpibRemote;
                if (IsInterfacePresentProc(iFace))
                {
                    element.Failed = false;
                }
                else
                {
                    element.FailedReason = "The interface is not present";
                }
            }
            else if (element is GPIB.ModelDeviceGpib)
            {
                // A device is checked only under a parent of type ModelInterfaceGpibRemote; a
                // missing parent or one of another type fails it without contacting hardware.
                ModelInterfaceGpibRemote parentInterface = null;
                var parent = element.Parent;
                if (parent != null)
                {
                    parentInterface = parent as ModelInterfaceGpibRemote;
                }

                if (parentInterface != null)
                {
                    var gpibDev = element as GPIB.ModelDeviceGpib;
                    // IsDevicePresent returns false when the parent's Failed flag is true, so
                    // verifying the interface before its devices lets a failed interface fail them
                    // as well.
                    if (IsDevicePresentProc(gpibDev, parentInterface))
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
        /// Reports success without reading or changing either element.
        /// </summary>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            return true;
        }
        #endregion

        #region Hardware Search

        /// <summary>
        /// No hardware is queried: the result is one new ModelInterfaceGpibRemote with
        /// MainBoardNumber 0.
        /// </summary>
        private ModelInterface[] FindAvailableInterfaces()
        {
            var returnList = new List<ModelInterface>();

            var isRemoteGpib = new ModelInterfaceGpibRemote();
            isRemoteGpib.MainBoardNumber = 0;
            returnList.Add(isRemoteGpib);

            return returnList.ToArray();
        }

        /// <summary>
        /// Returns true only when a client is available, the element is a ModelInterfaceGpibRemote,
        /// opening its LANName gives an id above 0, both type and session queries return 0 and the
        /// interface type is 1; an exception is logged and yields false.
        /// </summary>
        private bool IsInterfacePresent(ModelInterface interfaceToCheck)
        {
            bool presentFlag = false;

            var ioRemote = _ioRemoteClientFactory.GetRemoteKeysightVisaClient();
            if (ioRemote == null)
                return presentFlag;

            // An element of any other type skips every check and the method returns false.
            var remoteGpib = interfaceToCheck as ModelInterfaceGpibRemote;
            if (remoteGpib != null)
            {
                try
                {
                    string lanName = remoteGpib.LANName;

                    string alias = string.Empty;
                    // The alias is the part of LANName before the first "[": for "gpib2[host]" it
                    // is "gpib2". With no "[", or with "[" as the first character, pos is -1 or 0
                    // and the alias stays empty, so the alias step is skipped.
                    int pos = lanName.IndexOf("[");
                    if (pos > 0)
                    {
                        alias = lanName.Substring(0, pos);
                    }

                    int id = 0;
                    if (alias.Length > 0)
                    {
                        id = ioRemote.SiclOpen(alias);
                    }
                    // When the alias opened, one command is sent through that session and it is
                    // closed again before the full name is opened.
                    if (id != 0)
                    {
                        var R = new int[2000];
                        ioRemote.SiclIcmd(id, 0x060008, ref R);

                        ioRemote.SiclClose(id);
                    }

                    id = ioRemote.SiclOpen(lanName);
                    // Only ids above 0 count as an opened session here.
                    if (id > 0)
                    {
                        var intftype = 0;
                        var isErrorType = ioRemote.SiclIgetintftype(id, ref intftype);

                        var sesstype = 1;
                        var isErrorSess = ioRemote.SiclIgetsesstype(id, ref sesstype);

                        // The session is closed before the results are judged, so it is released
                        // whether or not the check passes.
                        ioRemote.SiclClose(id);

                        if (isErrorType == 0 && isErrorSess == 0 && intftype == 1)
                        {
                            presentFlag = true;
                        }
                    }
                    else
                    {
                        var err = ioRemote.SiclIgeterrno();
                    }
                }
                catch (Exception e)
                {
					this.mLogger.LogInformation( e.ToString(), "IoAgentGpibRemote::InterfaceIsPresent" );
                    return false;
                }
                finally
                {
                    // Runs after success, after an exception and on the return inside the catch,
                    // so the client is given back on every path through the try.
                    _ioRemoteClientFactory.UngetRemoteClient(ioRemote);
                }

                // The log line is the interface's string form followed by "is present." or "not
                // present.".
                var message = "is present";
                if (presentFlag == false)
                {
                    message = "not present";
                }

				this.mLogger.LogInformation( string.Format( "{0} {1}.", remoteGpib, message ));
            }

            return presentFlag;
        }

        /// <summary>
        /// Opens the interface by LANName and lists its devices, first through a sequence of
        /// SiclIcmd calls and, when the first of them fails, by probing addresses one at a time.
        /// Each device found gets this agent's id, the interface as parent and VISA and SICL
        /// addresses built from its primary and secondary address.
        /// </summary>
        private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
        {
            var returnList = new List<ModelDevice>();
            var ioRemote = _ioRemoteClientFactory.GetRemoteKeysightVisaClient();
            if (ioRemote == null)
                return returnList.ToArray();

            var remoteGpibInterface = modelInterface as ModelInterfaceGpibRemote;
            if (remoteGpibInterface == null)
                return returnList.ToArray();

            ioRemote.SetUseKeysightVisa(true);

            int ret;
            int iid;

            // The error number is read right after the open so the log can report why an id of 0
            // came back.
            iid = ioRemote.SiclOpen(remoteGpibInterface.LANName);

            ret = ioRemote.SiclIgeterrno();
            if (iid == 0)
            {
				this.mLogger.LogInformation( String.Format("{0}: iopen({1}) returned error {2}", "RemoteGpib.FindAvailableDevices", modelInterface.SiclInterfaceId, ret) );     
                _ioRemoteClientFactory.UngetRemoteClient(ioRemote);
                return returnList.ToArray();
            }

            // A timeout of 2000 is set on the session before any bus commands are sent.
            ret = ioRemote.SiclItimeout(iid, 2000);

            // R is shared by every call below: R[0] is set to a different value before each stage,
            // and R[1] holds R.Length / 256, which is 1 for this 256-byte buffer.
            var R = new byte[256];
            R[0] = 0x1f;
            R[1] = (byte)(R.Length / 256);

            ret = ioRemote.SiclIcmd(iid, 0x20, ref R);

            // A result of 0 from the first call starts the repeated calls; any other result
            // switches to the address-by-address search below.
            if (ret == 0)
            {
                R[0] = 0x20;
                // Each pass that returns 0 yields one device read from R. A result of 20 ends the
                // loop normally; any other nonzero result is logged and also ends it.
                for (; ; )
                {
                    ret = ioRemote.SiclIcmd(iid, 0x20, ref R);
                    if (ret == 20)
                        break;

                    if (ret != 0)
                    {
						this.mLogger.LogInformation( String.Format("{0}: IfindCmdFind({1}) returned error {2}", "RemoteGpib.InterfaceDoDiscovery", modelInterface.SiclInterfaceId, ret) );     
                        break;
                    }

                    // R[3] is an index into R, not an address: with R[3] = 8, R[8] = 7 and R[9] =
                    // 255 the device is at primary 7 with no secondary (-1).
                    int talksaddr = R[3];
                    int primaddr = R[talksaddr];
                    int secondaddr = R[talksaddr + 1];
                    if (secondaddr >= 255)
                    {
                        secondaddr = -1;
                    }
                    ModelDeviceGpib gpibDevice = new ModelDeviceGpib(IoAgentModuleGpibRemote.GetAgentId());
                    gpibDevice.Parent = modelInterface;
                    gpibDevice.ParentId = modelInterface.PersistentId;
                    gpibDevice.PrimaryAddress = primaddr;
                    gpibDevice.SecondaryAddress = secondaddr;
                    gpibDevice.VisaName = gpibDevice.BuildVisaAddress();
                    gpibDevice.SiclAddress = gpibDevice.BuildSiclAddress();
                    returnList.Add(gpibDevice);
                }

                // One more call is made after the loop; its result replaces ret, so the switch
                // below judges this last call.
                R[0] = 0x21;
                ret = ioRemote.SiclIcmd(iid, 0x20, ref R);
            }
            else
            {
				this.mLogger.LogInformation( String.Format("{0}: IfindCmdOpen({1}) returned error {2}", "RemoteGpib.InterfaceDoDiscovery", modelInterface.SiclInterfaceId, ret) );     
                // In this branch ret still holds the failed first call's result, so the switch
                // below logs it a second time. ntries comes from GPIBSearchInitialize and is
                // compared with each primary address so that a match is skipped.
                int ntries = -1;
                int primaddr = 0;
                int secondaddr = -1;

                // If the search cannot start, the session and client are released here and an
                // empty array is returned.
                if (!ioRemote.GPIBSearchInitialize(iid, out ntries))
                {
                    ioRemote.SiclClose(iid);
                    _ioRemoteClientFactory.UngetRemoteClient(ioRemote);
                    return returnList.ToArray();
                }

                // Walks primary addresses 0 to 30, probing secondary -1 (none) first. A device
                // there is recorded and the rest of that primary is skipped by jumping to 31.
                // Otherwise secondary 0 is probed; if nothing answers, the primary is skipped too,
                // and only a device at 0 makes the loop go on through 1 to 30. Example: devices at
                // primary 5, secondaries 0 and 3, give (5,0) and (5,3).
                for (; ; )
                {
                    if (secondaddr > 30)
                    {
                        primaddr++;
                        secondaddr = -1;
                    }

                    if (primaddr > 30)
                        break;

                    // secondaddr is -1 whenever this matches, so after the skip the next primary
                    // still starts at no secondary.
                    if (primaddr == ntries)
                    {
                        // failsafe, do not attempt to talk to the KeysightVisa -1
                        primaddr++;
                        continue;
                    }

                    if (ioRemote.GPIBDevFound(iid, ntries, primaddr, secondaddr))
                    {
                        ModelDeviceGpib gpibDevice = new ModelDeviceGpib(IoAgentModuleGpibRemote.GetAgentId());
                        gpibDevice.Parent = modelInterface;
                        gpibDevice.ParentId = modelInterface.PersistentId;
                        gpibDevice.PrimaryAddress = primaddr;
                        gpibDevice.SecondaryAddress = secondaddr;
                        gpibDevice.VisaName = gpibDevice.BuildVisaAddress();
                        gpibDevice.SiclAddress = gpibDevice.BuildSiclAddress();
                        returnList.Add(gpibDevice);

                        // if doing secondaries, switch to primaries, otherwise bump to next row
                        // blow thru secondaries (-1 == none), only advance to next primary address
                        if (secondaddr == -1)
                        {
                            secondaddr = 31;
                            continue;
                        }
                    }
                    else if (secondaddr == 0)
                    {
                        secondaddr = 31;
                        continue;
                    }

                    secondaddr++;
                    continue;
                }

                // Ends the search started by GPIBSearchInitialize before the session is closed
                // below.
                ioRemote.GPIBSearchUninitialize(iid);
            }

            // 0 and 20 count as normal ends; any other last result is logged.
            switch (ret)
            {
                case 0:
                case 20:
                    break;
                default:
					this.mLogger.LogInformation( String.Format("{0}: IfindCmdOpen({1}) returned error {2}", "RemoteGpib.InterfaceDoDiscovery", modelInterface.SiclInterfaceId, ret) );     
                    break;
            }

            // The session is closed and the client given back on both search paths.
            ioRemote.SiclClose(iid);
            _ioRemoteClientFactory.UngetRemoteClient(ioRemote);
            return returnList.ToArray();
        }

        /// <summary>
        /// A device is present when its VISA name is not blank, its parent interface has not
        /// failed, a default resource manager opens with a nonnegative status and a nonzero handle,
        /// and the attribute read with the VISA name as input returns a nonnegative status.
        /// </summary>
        private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
        {
            bool presentFlag = false;

            Server.Components.GPIB.ModelDeviceGpib gpibDevice = device as Server.Components.GPIB.ModelDeviceGpib;
            if (gpibDevice == null || string.IsNullOrWhiteSpace(gpibDevice.VisaName))
            {
                return false;
            }

            if (parentInterface.Failed)
            {
                return false;
            }
            
            var ioRemote = _ioRemoteClientFactory.GetRemoteKeysightVisaClient();
            if (ioRemote != null)
            {
                ioRemote.SetUseKeysightVisa(true);
                int viRM;
                if (ioRemote.ViOpenDefaultRM(out viRM) >= 0 && viRM != 0)
                {
                    // The builder starts with the VISA name and a capacity of 1024 and is passed
                    // by ref as the buffer for the attribute call.
                    var tempInst = new System.Text.StringBuilder(gpibDevice.VisaName, 1024);
                    if (ioRemote.ViGetAttribute(viRM, 0x0FFF8033, ref tempInst) >= 0)
                    {
                        //if this was called, and it didn't fail, then we know the device exists => we're OK
                        presentFlag = true;
                    }
                    // The resource manager is closed whether or not the attribute read succeeded,
                    // and the client is given back after it.
                    ioRemote.ViClose(viRM);
                }
                _ioRemoteClientFactory.UngetRemoteClient(ioRemote);
            }

            return presentFlag;
        }

        #endregion
        /// IConfig Delegates
        ///
        public delegate ModelInterface[] GetAvailableInterfacesDelegate();
        public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck);
        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);
        public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);


        ///  NonconfigData methods


        private void AddParamsEntry(NonconfigData dataManager)
        {
            // Only adds the entry to the given data; InitializeDll saves it afterwards.
            dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
        }

        private void AddTulipAliasEntry(NonconfigData dataManager)
        {
        }

    }
}
