/*
 * Exposes a blocking client API over an asynchronous remote service. Most members pack arguments
 * into a DorbelioSetupData map and send it through CallApi to the service named in _serviceName.
 * They then wait in WaitForApiCompleted until a success or error callback sets a local completion
 * flag. The connection opens on the first call and is closed in Dispose only if it was made.
 * Methods that edit persisted data instead stop the discovery Windows service, open the SQLite
 * store directly, and restart the service only when they stopped it. Failures mostly become
 * DorbelioStatusCode.FAIL, an empty string, null or a default value rather than exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Connectivity.CommonOsAbstractions;
using Dorbelio.ConnectionExpert.CommonUtilities;
using Dorbelio.ConnectionExpert.Shared;
using Dorbelio.ConnectionExpert.Shared.DataStore;
using Keysight.CommunicationsFabric.Protocol;
using Newtonsoft.Json;

namespace Connectivity.DorbelioSetupComponent
{
    /// <summary>
    /// Client for DORBELIO setup
    /// </summary>
    public class DorbelioSetupClient : IDisposable
    {
        #region Private fields

        /// <summary>
        /// Name of the remote service that ConnectToServer waits for and that CallApi addresses
        /// every call to.
        /// </summary>
        private string _serviceName = "Connectivity.InstrumentDiscoveryService";
        /// <summary>
        /// Windows service name used when the server reports no discovery service name.
        /// </summary>
        private string _discoveryServiceDefaultName = "KeysightInstrumentDiscoveryService";
        /// <summary>
        /// Executable file name used when the server reports no UI name; StartConnectionExpert
        /// appends it to InstallDir.
        /// </summary>
        private string _connectionExpertUiDefaultName = "ConnectionExpert.exe";
        /// <summary>
        /// Cache filled on the first read of DiscoveryServiceName; the paired flag, not emptiness,
        /// tells whether it has been filled.
        /// </summary>
        private string _discoveryServiceName = string.Empty;
        private string _connectionExpertUiName = string.Empty;
        /// <summary>
        /// Set only by ConnectToServer once the service reports ready. After that no later call
        /// reconnects, and Dispose uses it to decide whether to close RemoteConnection.
        /// </summary>
        private bool _isConnectedToServer = false;
        /// <summary>
        /// Stays true after the first lookup even if that lookup failed and the default name was
        /// used, so the server is asked at most once per instance.
        /// </summary>
        private bool _disocveryServiceNameInitialized = false;
        private bool _connectionExpertUiNameInitialized = false;

        #endregion

        #region Construction, Dispose

        /// <summary>
        /// Default constructor
        /// </summary>
        public DorbelioSetupClient()
        {
        }

        #region IDisposable Support

        /// <summary>
        /// To detect redundant dispose calls
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// Dispose logic
        /// </summary>
        /// <param name="disposing">Cleanup of unmanaged resources triggered if set to true. Only disposing of managed resources if set to false.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Guard so a second Dispose call does nothing; in particular RemoteConnection.Close
            // runs at most once per instance.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Dispose of managed state (managed objects).
                    if (_isConnectedToServer)
                    {
                        // Closed only when this instance made a connection; an instance that never
                        // made a remote call leaves RemoteConnection untouched.
                        RemoteConnection.Close();
                    }
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put the cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }

        #endregion

        #endregion

        #region DORBELIO property

        /// <summary>
        /// Get DORBELIO version
        /// </summary>
        public string Version
        {
            // Each read makes a fresh blocking round trip to the server, and nothing is cached. An
            // empty string or null comes back when the call fails.
            get { return GetDorbelioVersion(DorbelioSetupSharedCommomDefinitions.DorbelioVersionStyles.CURRENT_STYLE); }
        }

        /// <summary>
        /// Get DORBELIO legacy version
        /// </summary>
        public string LegacyVersion
        {
            get { return GetDorbelioVersion(DorbelioSetupSharedCommomDefinitions.DorbelioVersionStyles.LEGACY_STYLE); }
        }

        /// <summary>
        /// Get DORBELIO numeric version
        /// </summary>
        public uint NumericVersion
        {
            get
            {
                UInt32 version = 0;
                // TryParse leaves 0 when the returned text is empty, null or not an unsigned
                // integer, so a failed server call reads as version 0; for example "123" gives 123
                // but "" gives 0.
                UInt32.TryParse(GetDorbelioVersion(DorbelioSetupSharedCommomDefinitions.DorbelioVersionStyles.NUMERIC_STYLE), out version);
                return version;
            }
        }

        /// <summary>
        /// Get DORBELIO installation directory
        /// </summary>
        public string InstallDir
        {
            // Every directory property goes through GetDorbelioPath with its own enum value. Each
            // read is therefore a separate blocking server call that yields an empty string or
            // null on failure.
            get { return GetDorbelioPath(DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.INSTALL); }
        }

        /// <summary>
        /// Get DORBELIO (32 bit version) installation directory
        /// </summary>
        public string InstallDir32
        {
            get { return GetDorbelioPath(DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.INSTALL_32); }
        }

        /// <summary>
        /// Get DORBELIO bin/debug directory
        /// </summary>
        public string BinDir
        {
            get { return GetDorbelioPath(DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.BIN); }
        }

        /// <summary>
        /// Get DORBELIO (32 bit version) bin/debug directory
        /// </summary>
        public string BinDir32
        {
            get { return GetDorbelioPath(DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.BIN_32); }
        }

        /// <summary>
        /// Get DORBELIO drivers directory
        /// </summary>
        public string DriversDir
        {
            get { return GetDorbelioPath(DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.DRIVERS); }
        }

        /// <summary>
        /// Get DORBELIO (32 bit version) drivers directory
        /// </summary>
        public string DriversDir32
        {
            get { return GetDorbelioPath(DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.DRIVERS_32); }
        }

        /// <summary>
        /// Get DORBELIO data store directory
        /// </summary>
        public string DataDir
        {
            get { return GetDorbelioPath(DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.DATA); }
        }

        /// <summary>
        /// Get DORBELIO interface configuration directory
        /// </summary>
        public string IntfCfgDir
        {
            get { return GetDorbelioPath(DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.INTFCFG); }
        }

        /// <summary>
        /// Get custom IO agents directory
        /// </summary>
        public string CustomIoAgentsDir
        {
            get { return GetDorbelioPath(DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.CUSTOMIOAGENTS); }
        }

        /// <summary>
        /// Get custom UI agents directory
        /// </summary>
        public string CustomUiAgentsDir
        {
            get { return GetDorbelioPath(DorbelioSetupSharedCommomDefinitions.DorbelioDirectory.CUSTOMUIAGENTS); }
        }

        /// <summary>
        /// Get IO aliases
        /// </summary>
        public IEnumerable<string> Aliases
        {
            // Returns null when the call cannot be made or the server reports an error; see
            // GetAllAliases for how partial results arise.
            get { return GetAllAliases(); }
        }

        #endregion

        #region Service control

        /// <summary>
        /// Control the Windows service running Instrument Discovery Service
        /// </summary>
        public DorbelioStatusCode DiscoveryServiceControl(DorbelioControlAction action)
        {
            // Any exception from resolving the name, opening the controller, changing state or
            // waiting is turned into FAIL.
            try
            {
                // Reading DiscoveryServiceName makes a remote call the first time it is used on
                // this instance.
                using (IServiceController serviceController = new WindowsServiceController(DiscoveryServiceName))
                {
                    if (serviceController != null)
                    {
                        // An action not handled below leaves the service untouched, and the method
                        // still returns SUCCESS.
                        switch (action)
                        {
                            case DorbelioControlAction.STOP:
                                {
                                    serviceController.Stop();
                                    // Blocks until the service reports Stopped, so a SUCCESS
                                    // result means the transition has finished.
                                    serviceController.WaitForStatus(ServiceStatus.Stopped);
                                }
                                break;

                            case DorbelioControlAction.START:
                                {
                                    serviceController.Start();
                                    serviceController.WaitForStatus(ServiceStatus.Running);
                                }
                                break;

                            case DorbelioControlAction.RESTART:
                                {
                                    serviceController.Stop();
                                    // Waiting for Stopped before issuing Start keeps the two
                                    // transitions in order; a failure in either step is reported
                                    // as FAIL by the catch below.
                                    serviceController.WaitForStatus(ServiceStatus.Stopped);
                                    serviceController.Start();
                                    serviceController.WaitForStatus(ServiceStatus.Running);
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return DorbelioStatusCode.FAIL;
            }

            return DorbelioStatusCode.SUCCESS;
        }

        /// <summary>
        /// Start the ConnectionExpert.exe 
        /// </summary>
        public DorbelioStatusCode StartConnectionExpert()
        {
            try
            {
                // InstallDir comes from the server. An empty or null answer is thrown so the catch
                // reports FAIL rather than launching a bare file name.
                string installDir = InstallDir;
                if (string.IsNullOrEmpty(installDir))
                {
                    throw new Exception("ConnectionExpert install directory is not available!");
                }
                // The directory and file name are joined directly with no separator inserted, so
                // the path is right only if InstallDir ends with one. UseShellExecute false
                // launches the executable itself rather than through the shell.
                ProcessStartInfo processStartInfo =  new ProcessStartInfo()
                {
                    FileName = installDir + ConnectionExpertUiName,
                    UseShellExecute = false
                };
                // Process.Start returns null when no new process was started, and that is treated
                // as failure. The started process is neither kept nor waited on.
                if (Process.Start(processStartInfo) == null)
                {
                    throw new Exception("ConnectionExpert is not started!");
                }
            }
            catch (Exception)
            {
                return DorbelioStatusCode.FAIL;
            }

            return DorbelioStatusCode.SUCCESS;
        }

        /// <summary>
        /// Remove configured devices from Connection Expert 
        /// </summary>
        /// <param name="visaInterfaceId">The visaInterfaceID value of interface</param>
        /// <param name="removeInterface">true:includeInterface;false:explicit only targeted devices</param>
        public DorbelioStatusCode RemoveConfiguredDevices(string visaInterfaceId, bool removeInterface)
        {
            // Stays null until the store is opened, which lets the catch and finally blocks tell
            // whether there is anything to roll back or dispose.
            IPersistedDataAccess mongoDBPersistedDataAccess = null;
            DorbelioStatusCode retStatus = DorbelioStatusCode.SUCCESS;
            // Records whether this method stopped the service, so the finally block restarts it
            // only in that case and leaves an already stopped service as it was.
            bool serviceStopped = false;

            try
            {
                using (IServiceController serviceController = new WindowsServiceController(DiscoveryServiceName))
                {
                    // The service is stopped before the store is opened and stays stopped for the
                    // whole edit; the finally block brings it back.
                    if (serviceController.Status != ServiceStatus.Stopped)
                    {
                        serviceController.Stop();
                        serviceController.WaitForStatus(ServiceStatus.Stopped);
                        serviceStopped = true;
                    }
                }
                // Opens the persisted store directly in this process, with default configuration
                // settings and null as the second argument.
                mongoDBPersistedDataAccess = new SQLitePersistedDataAccess(new AppConfig(new ConfigSettings()), null);
                foreach (var element in mongoDBPersistedDataAccess.GetConfigElements())
                {
                    string keyToCompare = string.Empty;
                    // Classification uses substrings of the type name, lower-cased under the
                    // invariant culture. A type containing interface is never also checked for
                    // device or instrument. A type matching none leaves the key empty, so the
                    // element is skipped.
                    if (element.Type.ToLower(CultureInfo.InvariantCulture).Contains("interface"))
                    {
                        keyToCompare =  "VisaName";
                    }
                    else if (element.Type.ToLower(CultureInfo.InvariantCulture).Contains("device") || element.Type.ToLower(CultureInfo.InvariantCulture).Contains("instrument"))
                    {
                        keyToCompare = "VisaInterfaceId";
                    }
                    // Interface elements match on their VisaName property, device and instrument
                    // elements on their VisaInterfaceId. Example: with visaInterfaceId GPIB0, an
                    // interface whose VisaName is GPIB0 and a device whose VisaInterfaceId is
                    // GPIB0 both match here.
                    if (!string.IsNullOrEmpty(keyToCompare) && element.Properties[keyToCompare].Equals(visaInterfaceId))
                    {
                        // Matching devices are always deleted, but the matching interface element
                        // is deleted only when removeInterface is true. In the example above,
                        // removeInterface false removes just the device.
                        if ((keyToCompare.Equals("VisaName") && removeInterface) || (keyToCompare.Equals("VisaInterfaceId")))
                        {
                            // Each deletion is its own transaction taken under the store's write
                            // lock, so deletions already committed stay in place if a later
                            // element throws.
                            lock (mongoDBPersistedDataAccess.WriteSyncObject)
                            {
                                mongoDBPersistedDataAccess.BeginTransaction();
                                mongoDBPersistedDataAccess.DeleteConfigElement(element);
                                mongoDBPersistedDataAccess.CommitTransaction();
                            }
                        }

                    }
                }
            }
            catch (Exception)
            {
                // Any failure, from stopping the service to a deletion, ends in FAIL; a rollback
                // is attempted only if the store was opened.
                if (mongoDBPersistedDataAccess != null)
                {
                    mongoDBPersistedDataAccess.RollbackTransaction();
                }
                retStatus = DorbelioStatusCode.FAIL;
            }
            finally
            {
                // The store is disposed before the service is restarted, so this process has
                // released it by the time the service starts.
                if (mongoDBPersistedDataAccess != null)
                {
                    mongoDBPersistedDataAccess.Dispose();
                }
                // The restart happens whether the edit succeeded or failed. A failed restart turns
                // the result into FAIL even when every deletion succeeded.
                if (serviceStopped && DiscoveryServiceControl(DorbelioControlAction.START) == DorbelioStatusCode.FAIL)
                {
                    retStatus = DorbelioStatusCode.FAIL;
                }
            }
            return retStatus;
        }

        /// <summary>
        /// Add a loopback LAN device to Connection Expert
        /// </summary>
        /// <param name="remoteName">Label for loopback LAN device</param>
        /// <param name="manufacturer">Manufacturer of loopback LAN device</param>
        /// <param name="model">Model number of loopback LAN device</param>
        /// <param name="serialNumber">Serial number of loopback LAN device</param>
        /// <param name="firmwareRevision">Firmware revision of loopback LAN device</param>
        public DorbelioStatusCode AddLocalhostLanDevice(string remoteName, string manufacturer, string model, string serialNumber, string firmwareRevision = "")
        {
            DorbelioStatusCode retStatus = DorbelioStatusCode.SUCCESS;

            try
            {
                // Each value is stored under a fixed key name that the server reads back, so the
                // keys and the method name must match the server exactly.
                DorbelioSetupData<string, object> argument = new DorbelioSetupData<string, object>();
                argument.AddData("AddLocalhostLanDevice_RemoteNameKey", remoteName);
                argument.AddData("AddLocalhostLanDevice_ManufacturerKey", manufacturer);
                argument.AddData("AddLocalhostLanDevice_ModelNumberKey", model);
                argument.AddData("AddLocalhostLanDevice_SerialNumberKey", serialNumber);
                argument.AddData("AddLocalhostLanDevice_FirmwareRevisionKey", firmwareRevision);
                var param = argument.ConvertToArgMap();
                bool complete = false;

                // CallApi returns once the request is sent. The callbacks run when the reply
                // arrives and write retStatus and complete, which are captured locals shared with
                // this method.
                CallApi("AddLocalhostLanDevice_Method", param, (arg) =>
                {
                    // A reply with no argument map counts as failure; any non-null reply counts as
                    // success whatever its content.
                    if (arg == null)
                    {
                        // set error status
                        retStatus = DorbelioStatusCode.FAIL;
                    }

                    complete = true;
                },
                (msg) =>
                {
                    // Reached both for an error reported by the call and for an exception thrown
                    // inside the success callback, since CallApi routes both here.
                    retStatus = DorbelioStatusCode.FAIL;
                    complete = true;
                }, 5000);

                // wait server processing callback
                WaitForApiCompleted(ref complete);
            }
            catch (Exception)
            {
                // Reached mainly when CallApi cannot connect and throws, in which case FAIL means
                // no request was sent.
                return DorbelioStatusCode.FAIL;
            }

            // Carries FAIL if either callback marked the call as failed, otherwise SUCCESS.
            return retStatus;
        }

        /// <summary>
        /// Control the Windows service running the Remote IO Service
        /// </summary>
        public DorbelioStatusCode RemoteIoServerControl(DorbelioControlAction action, bool use32bit, bool autoStartOnReboot)
        {
            DorbelioStatusCode retStatus = DorbelioStatusCode.SUCCESS;

            try
            {
                DorbelioSetupData<string, object> argument = new DorbelioSetupData<string, object>();
                // Only the auto-start flag goes to the server; action and use32bit are applied
                // locally below.
                argument.AddData("RemoteIoServer_AutoStart", autoStartOnReboot);
                ArgMap param = argument.ConvertToArgMap();
                bool complete = false;

                CallApi("RemoteIoServerControl_Method", param, (arg) =>
                {
                    if (arg == null)
                    {
                        // set error status
                        retStatus = DorbelioStatusCode.FAIL;
                    }

                    complete = true;
                },
                (msg) =>
                {
                    retStatus = DorbelioStatusCode.FAIL;
                    complete = true;
                }, 5000);

                // wait server processing callback
                WaitForApiCompleted(ref complete);

                // If the server call failed, the local start or stop is not attempted.
                if (retStatus.Equals(DorbelioStatusCode.FAIL))
                {
                    return retStatus;
                }
                // Starts false, so an action not handled in the switch ends as FAIL, unlike in
                // DiscoveryServiceControl.
                bool ret = false;
                switch (action)
                {
                    case DorbelioControlAction.START:
                        {
                            // use32bit selects which start command is sent; stopping uses one
                            // command for both.
                            if (use32bit)
                            {
                                ret = IoServiceController.CustomCommand(IoServiceController.Command.StartRemoteIOServer32);
                            }
                            else
                            {
                                ret = IoServiceController.CustomCommand(IoServiceController.Command.StartRemoteIOServer);
                            }
                        }
                        break;

                    case DorbelioControlAction.STOP:
                        {
                            ret = IoServiceController.CustomCommand(IoServiceController.Command.StopRemoteIOServer);
                        }
                        break;

                    case DorbelioControlAction.RESTART:
                        {
                            // Restart starts the server only if the stop command reported success.
                            // A failed stop leaves ret false, so the method returns FAIL without
                            // trying to start.
                            if (IoServiceController.CustomCommand(IoServiceController.Command.StopRemoteIOServer))
                            {
                                if (use32bit)
                                {
                                    ret = IoServiceController.CustomCommand(IoServiceController.Command.StartRemoteIOServer32);
                                }
                                else
                                {
                                    ret = IoServiceController.CustomCommand(IoServiceController.Command.StartRemoteIOServer);
                                }
                            }
                        }
                        break;
                }

                // A false result from any IoServiceController command becomes FAIL.
                if (!ret)
                {
                    retStatus = DorbelioStatusCode.FAIL;
                }
            }
            catch (Exception)
            {
                return DorbelioStatusCode.FAIL;
            }

            return retStatus;
        }

        /// <summary>
        /// Check if a VISA interface is persent
        /// </summary>
        public bool IsInterfacePresent(string visaInterfaceId)
        {
            // Unlike the status-returning methods, this one has no catch. A connection failure
            // thrown by CallApi or a reported server error reaches the caller as an exception.
            bool ret = false;
            DorbelioSetupData<string, object> argument = new DorbelioSetupData<string, object>();
            // The same key carries the interface id in the request and the bool answer in the
            // reply.
            argument.AddData("IsInterfacePersent", visaInterfaceId);
            ArgMap param = argument.ConvertToArgMap();
            bool complete = false;
            bool failed = false;
            CallApi("IsInterfacePresent_Method", param, (arg) =>
            {
                // If the reply is null or the value is not a bool, the cast throws inside the
                // success callback. CallApi passes that to the error callback, so it surfaces as
                // the exception below rather than as false.
                ret = (bool)arg.GetDataFromArgMap("IsInterfacePersent");
                complete = true;
            },
            (msg) =>
            {
                failed = true;
                complete = true;
            }, 5000);

            // wait server processing callback
            WaitForApiCompleted(ref complete);
            if (failed)
            {
                throw new Exception("IsInterfacePresent: Server call failed.");
            }

            return ret;
        }

        /// <summary>
        /// Remove/delete allfavorite properties
        /// </summary>
        public DorbelioStatusCode RemoveAllFavoriteProperties()
        {
            // Same stop, edit and restart sequence as RemoveConfiguredDevices, applied to every
            // instrument favorite.
            IPersistedDataAccess mongoDBPersistedDataAccess = null;
            DorbelioStatusCode retStatus = DorbelioStatusCode.SUCCESS;
            bool serviceStopped = false;

            try
            {
                // Here the store is opened and edited while the controller is still held, and on
                // success the service is restarted through the same controller.
                using (IServiceController serviceController = new WindowsServiceController(DiscoveryServiceName))
                {
                    if (serviceController.Status != ServiceStatus.Stopped)
                    {
                        serviceController.Stop();
                        serviceController.WaitForStatus(ServiceStatus.Stopped);
                        serviceStopped = true;
                    }
                    mongoDBPersistedDataAccess = new SQLitePersistedDataAccess(new AppConfig(new ConfigSettings()), null);
                    // Each favorite returned by the store is deleted one call at a time. With none
                    // stored, nothing is deleted and the service is simply restarted.
                    foreach (var element in mongoDBPersistedDataAccess.GetInstrumentFavorites())
                    {
                        mongoDBPersistedDataAccess.DeleteInstrumentFavorite(element);
                    }
                    // Cleared so the finally block does not start the service a second time. Start
                    // here does not wait for Running, and it runs even if the service was already
                    // stopped before this call. If anything above throws first, the flag stays set
                    // and the finally block restarts the service.
                    serviceStopped = false;
                    serviceController.Start();
                }
            }
            catch (Exception)
            {
                if (mongoDBPersistedDataAccess != null)
                {
                    mongoDBPersistedDataAccess.RollbackTransaction();
                }
                retStatus = DorbelioStatusCode.FAIL;
            }
            finally
            {
                if (mongoDBPersistedDataAccess != null)
                {
                    mongoDBPersistedDataAccess.Dispose();
                }
                // Reached with the flag set only on a failure path, since the success path cleared
                // it; a failed restart makes the result FAIL.
                if (serviceStopped && DiscoveryServiceControl(DorbelioControlAction.START) == DorbelioStatusCode.FAIL)
                {
                    retStatus = DorbelioStatusCode.FAIL;
                }
            }
            return retStatus;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Get DORBELIO default or defined service name
        /// </summary>
        private string DiscoveryServiceName
        {
            get
            {
                // The first read asks the server, and later reads return the cached value.
                if (!_disocveryServiceNameInitialized)
                {
                    _discoveryServiceName = GetSpecificNonConfigValue("GetDiscoveryServiceName");

                    // GetSpecificNonConfigValue returns empty or null on any failure, so an
                    // unreachable server makes this fall back to the default name for the life of
                    // the instance.
                    if(string.IsNullOrEmpty(_discoveryServiceName))
                    {
                        _discoveryServiceName = _discoveryServiceDefaultName;
                    }
                    _disocveryServiceNameInitialized = true;
                }
                return _discoveryServiceName;
            }
        }

        /// <summary>
        /// Get DORBELIO default or defined connection expert UI name
        /// </summary>
        private string ConnectionExpertUiName
        {
            get
            {
                // Same one-time lookup as DiscoveryServiceName, under a different key and with its
                // own fallback.
                if (!_connectionExpertUiNameInitialized)
                {
                    _connectionExpertUiName = GetSpecificNonConfigValue("GetConnectionExpertUiName");
                    if (string.IsNullOrEmpty(_connectionExpertUiName))
                    {
                        _connectionExpertUiName = _connectionExpertUiDefaultName;
                    }
                    _connectionExpertUiNameInitialized = true;
                }
                return _connectionExpertUiName;
            }
        }

        /// <summary>
        /// Get the DORBELIO version of the current installation
        /// </summary>
        private string GetDorbelioVersion(DorbelioSetupSharedCommomDefinitions.DorbelioVersionStyles style)
        {
            // Returns the empty string if the call throws or the server reports an error, and null
            // if the returned value is not a string.
            string ret = string.Empty;

            try
            {
                DorbelioSetupData<string, object> argument = new DorbelioSetupData<string, object>();
                argument.AddData("dorbelioVersion", style);
                var param = argument.ConvertToArgMap();
                bool complete = false;

                // The requested style goes out as the enum value under the same key the reply uses
                // for the version text.
                CallApi("DorbelioSetupGetDorbelioVersion_Method", param, (arg) =>
                {
                    // A null reply makes this line throw; CallApi turns that into the error
                    // callback, so ret stays empty.
                    ret = arg.GetDataFromArgMap("dorbelioVersion") as string;
                    complete = true;
                    
                },
                (msg) => 
                {
                    // Errors only release the wait; the result keeps its empty value.
                    complete = true;
                }, 5000);

                // wait server processing callback
                WaitForApiCompleted(ref complete);
            }
            catch (Exception)
            {

            }

            return ret;
        }

        /// <summary>
        /// Get installation path of DORBELIO
        /// </summary>
        private string GetDorbelioPath(DorbelioSetupSharedCommomDefinitions.DorbelioDirectory path)
        {
            string ret = string.Empty;

            try
            {
                DorbelioSetupData<string, object> argument = new DorbelioSetupData<string, object>();
                argument.AddData("dorbelioPath", path);
                var param = argument.ConvertToArgMap();
                bool complete = false;

                // Same request shape as GetDorbelioVersion: the enum value goes out under
                // dorbelioPath and the directory text comes back under it.
                CallApi("DorbelioSetupGetDorbelioPath_Method", param, (arg) =>
                {
                    // The as operator gives null for a non-string value, which is why callers such
                    // as StartConnectionExpert check for both null and empty.
                    ret = arg.GetDataFromArgMap("dorbelioPath")  as string;
                    complete = true;
                },
                (msg) =>
                {
                    complete = true;
                }, 5000);

                // wait server processing callback
                WaitForApiCompleted(ref complete);
            }
            catch (Exception)
            {

            }

            return ret;
        }

        /// <summary>
        /// Waiting for DorbelioSetupService API completed
        /// </summary>
        private void WaitForApiCompleted(ref bool complete)
        {
            // Polls every 20 milliseconds until a callback sets the flag. The flag is the caller's
            // captured local passed by reference, so a write made from a callback is seen here.
            // There is no deadline of its own; it returns only after a success or error callback
            // has run.
            while (!complete)
            {
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Connect to DorbelioSetupService server
        /// </summary>
        /// <returns>true, connected</returns>
        private bool ConnectToServer()
        {
            // Connects once per instance. If the service is not ready within 5000 milliseconds the
            // flag stays false and CallApi throws, and the next call runs Establish again.
            if (!_isConnectedToServer)
            {
                RemoteConnection.Establish();
                // This readiness timeout is fixed and does not depend on the timeout passed to
                // CallApi.
                if (CommunicationDirectory.WaitForServiceReady(_serviceName, null, 5000))
                {
                    _isConnectedToServer = true;
                }
            }

            return _isConnectedToServer;
        }

        /// <summary>
        /// Invoke DorbelioSetupService API
        /// </summary>
        private void CallApi(string method, ArgMap parms, Action<ArgMap> successCallback, Action<string> errorCallback, int timeout = 5000)
        {
            // The connection is made on the first API call, so constructing the client contacts
            // nothing.
            if (ConnectToServer())
            {
                ICommunicationManager com = CommunicationManager.Instance;

                // With no communication manager, the method returns without sending anything and
                // without invoking either callback.
                if (com == null)
                {
                    return;
                }
                // The call goes to this process's service node and to _serviceName, with the given
                // method name and argument map and the per-call timeout in milliseconds.
                com.Call(com.ServiceNode,
                    _serviceName,
                    method,
                    parms,
                    (ret) =>
                    {
                        try
                        {
                            // An exception thrown by the success callback, such as a failed cast
                            // of the reply, is passed to errorCallback as its message, so callback
                            // failures also end in the error path.
                            successCallback(ret);
                        }
                        catch (Exception e)
                        {
                            errorCallback(e.Message);
                        }
                    },
                    (ret) => errorCallback(ret),
                    timeout);
            }
            else
            {
                // Thrown when the server is not ready. Public wrappers catch it and return FAIL or
                // an empty value, but IsInterfacePresent lets it through.
                throw new Exception("CallApi: Can't connect to server.");
            }
        }

        #endregion

        #region Private methods/Implemented methods

        /// <summary>
        /// Call API to get all aliases
        /// </summary>
        private IEnumerable<string> GetAllAliases()
        {
            // Stays null unless a success reply arrives, so both an error callback and a thrown
            // connection failure give null.
            List<string> aliases = null;

            try
            {
                DorbelioSetupData<string, object> argument = new DorbelioSetupData<string, object>();
                // The request carries a placeholder object under the key that the reply uses for
                // the alias list.
                argument.AddData("GetAllAliasesKey",new object());
                var param = argument.ConvertToArgMap();
                bool complete = false;

                CallApi("GetAllAliases_Method", param, (arg) =>
                {
                    // The reply value must be an IList; any other type makes the cast throw, and
                    // the call ends through the error callback.
                    IList aliasList = (IList)arg.GetDataFromArgMap("GetAllAliasesKey");

                    // The list is created before iterating. If iteration throws part way, for
                    // example on a null list or a null item, the method returns the items
                    // collected so far, possibly none, rather than null.
                    aliases = new List<string>();

                    foreach (var alias in aliasList)
                    {
                        // Each alias is converted with ToString, so non-string entries come back
                        // in their text form.
                        aliases.Add(alias.ToString());
                    }

                    complete = true;
                },
                (msg) =>
                {
                    complete = true;
                }, 5000);

                // wait server processing callback
                WaitForApiCompleted(ref complete);
            }
            catch (Exception)
            {
                return null;
            }

            return aliases;
        }

        #region Attribute

        /// <summary>
        /// Set an attribute value to an instrument
        /// </summary>
        /// <param name="visaAddress">VISA address of the instrument</param>
        /// <param name="attribute">Attribute to set</param>
        /// <param name="value">Value to be set for the attribute</param>
        private DorbelioStatusCode SetAttribute(string visaAddress, string attribute, object value)
        {
            DorbelioStatusCode retStatus = DorbelioStatusCode.SUCCESS;

            try
            {
                DorbelioSetupData<string, object> argument = new DorbelioSetupData<string, object>();
                argument.AddData("SetAttribute_VisaAddressKey", visaAddress);
                argument.AddData("SetAttribute_AttributeNameKey", attribute);
                // The value is sent boxed as object, which lets the typed public setters share
                // this one method.
                argument.AddData("SetAttribute_ValueKey", value);
                var param = argument.ConvertToArgMap();
                bool complete = false;

                CallApi("SetAttribute_Method", param, (arg) =>
                {
                    // Success means only that a non-null reply came back; the reply contents are
                    // not inspected.
                    if (arg == null)
                    {
                        // set error status
                        retStatus = DorbelioStatusCode.FAIL;
                    }

                    complete = true;
                },
                (msg) =>
                {
                    retStatus = DorbelioStatusCode.FAIL;
                    complete = true;
                }, 5000);

                // wait server processing callback
                WaitForApiCompleted(ref complete);
            }
            catch (Exception)
            {
                return DorbelioStatusCode.FAIL;
            }

            return retStatus;
        }



        /// <summary>
        /// Get an attribute value from an instrument
        /// </summary>
        /// <param name="visaAddress">VISA address of the instrument</param>
        /// <param name="attribute">Attribute to get</param>
        private T GetAttribute<T>(string visaAddress, string attribute)
        {
            // Every failure path, whether a thrown connection error, an error callback or a failed
            // conversion, leaves the default of T: null for string, false for bool, 0 for int.
            T ret = default(T);
            try
            {
                DorbelioSetupData<string, object> argument = new DorbelioSetupData<string, object>();
                argument.AddData("GetAttribute_VisaAddressKey", visaAddress);
                argument.AddData("GetAttribute_AttributeNameKey", attribute);
                var param = argument.ConvertToArgMap();
                bool complete = false;

                CallApi("GetAttribute_Method", param, (arg) =>
                {
                    if (arg != null)
                    {
                        // Convert.ChangeType converts the returned value to T. For example, a
                        // reply value "42" with T int gives 42. The value "abc" throws
                        // FormatException, which CallApi routes to the error callback, so the
                        // method returns 0.
                        ret = (T)Convert.ChangeType(arg.GetDataFromArgMap("GetAttribute_ValueKey"), typeof(T));
                    }

                    complete = true;
                },
                (msg) =>
                {
                    complete = true;
                }, 5000);

                // wait server processing callback
                WaitForApiCompleted(ref complete);
            }
            catch (Exception)
            {
                return default(T);
            }

            return ret;
        }

        #endregion

        #region Aliases
        /// <summary>
        ///     Add or Updates an Alias.
        /// </summary>
        /// <returns><c>true</c> if call succeeded, useful for testing, false otherwise.</returns>
        /// <param name="visaAddress">Visa address.</param>
        /// <param name="siclAddress">Sicl address.</param>
        /// <param name="aliasName">Alias name.</param>
        public DorbelioStatusCode AddOrUpdateAlias(string visaAddress, string siclAddress, string aliasName)
        {
            // Uses the same request, callback and wait sequence as SetAttribute, with three
            // arguments under AddOrUpdateAlias keys.
            DorbelioStatusCode retStatus = DorbelioStatusCode.SUCCESS;
            try
            {
                DorbelioSetupData<string, object> argument = new DorbelioSetupData<string, object>();
                argument.AddData("AddOrUpdateAlias_VisaAddressKey", visaAddress);
                argument.AddData("AddOrUpdateAlias_SiclAddressKey", siclAddress);
                argument.AddData("AddOrUpdateAlias_AliasNameKey", aliasName);
                var param = argument.ConvertToArgMap();
                bool complete = false;

                CallApi("AddOrUpdateAlias_Method", param, (arg) =>
                {
                    if (arg == null)
                    {
                        // set error status
                        retStatus = DorbelioStatusCode.FAIL;
                    }

                    complete = true;
                },
                (msg) =>
                {
                    retStatus = DorbelioStatusCode.FAIL;
                    complete = true;
                }, 5000);

                // wait server processing callback
                WaitForApiCompleted(ref complete);
            }
            catch (Exception)
            {
                return DorbelioStatusCode.FAIL;
            }

            return retStatus;
        }

        /// <summary>
        ///     Removes the specified Alias
        /// </summary>
        /// <param name="aliasName">Alias name to be removed.</param>
        /// <returns><c>true</c> if call succeeded, useful for testing, false otherwise.</returns>
        public DorbelioStatusCode RemoveAlias(string aliasName)
        {
            DorbelioStatusCode retStatus = DorbelioStatusCode.SUCCESS;

            try
            {
                DorbelioSetupData<string, object> argument = new DorbelioSetupData<string, object>();
                argument.AddData("RemoveAlias_AliasNameKey", aliasName);
                var param = argument.ConvertToArgMap();
                bool complete = false;

                // Same sequence with the alias name as the only argument; any non-null reply
                // counts as success.
                CallApi("RemoveAlias_Method", param, (arg) =>
                {
                    if (arg == null)
                    {
                        // set error status
                        retStatus = DorbelioStatusCode.FAIL;
                    }

                    complete = true;
                },
                (msg) =>
                {
                    retStatus = DorbelioStatusCode.FAIL;
                    complete = true;
                }, 5000);

                // wait server processing callback
                WaitForApiCompleted(ref complete);
            }
            catch (Exception)
            {
                return DorbelioStatusCode.FAIL;
            }

            return retStatus;
        }
        #endregion

        #region Instruments

        /// <summary>
        /// Set an attribute string value to an instrument
        /// </summary>
        /// <param name="visaAddress">VISA address of the instrument</param>
        /// <param name="attribute">Attribute to set</param>
        /// <param name="value">Value (string) to be set for the attribute</param>
        public DorbelioStatusCode SetAttributeString(string visaAddress, string attribute, string value)
        {
            // The typed public setters differ only in parameter type, and all of them go through
            // SetAttribute.
            return SetAttribute(visaAddress, attribute, value);
        }

        /// <summary>
        /// Get an attribute string value from an instrument
        /// </summary>
        /// <param name="visaAddress">VISA address of the instrument</param>
        /// <param name="attribute">Attribute to get</param>
        public string GetAttributeString(string visaAddress, string attribute)
        {
            // Returns null on failure, since that is the default for string.
            return GetAttribute<string>(visaAddress, attribute);
        }

        /// <summary>
        /// Set an attribute boolean value to an instrument
        /// </summary>
        /// <param name="visaAddress">VISA address of the instrument</param>
        /// <param name="attribute">Attribute to set</param>
        /// <param name="value">Value (bool) to be set for the attribute</param>
        public DorbelioStatusCode SetAttributeBoolean(string visaAddress, string attribute, bool value)
        {
            return SetAttribute(visaAddress, attribute, value);
        }


        /// <summary>
        /// Get an attribute boolean value from an instrument
        /// </summary>
        /// <param name="visaAddress">VISA address of the instrument</param>
        /// <param name="attribute">Attribute to get</param>
        public bool GetAttributeBoolean(string visaAddress, string attribute)
        {
            // A false result cannot be told apart from a failed call, since failures return
            // default(bool).
            return GetAttribute<bool>(visaAddress, attribute);
        }

        /// <summary>
        /// Set an attribute integer value to an instrument
        /// </summary>
        /// <param name="visaAddress">VISA address of the instrument</param>
        /// <param name="attribute">Attribute to set</param>
        /// <param name="value">Value (int) to be set for the attribute</param>
        public DorbelioStatusCode SetAttributeInteger(string visaAddress, string attribute, int value)
        {
            return SetAttribute(visaAddress, attribute, value);
        }

        /// <summary>
        /// Get an attribute integer value from an instrument
        /// </summary>
        /// <param name="visaAddress">VISA address of the instrument</param>
        /// <param name="attribute">Attribute to get</param>
        public int GetAttributeInteger(string visaAddress, string attribute)
        {
            // 0 is returned both for a real 0 and for any failure.
            return GetAttribute<int>(visaAddress, attribute);
        }

        /// <summary>
        /// Call API to get all interface/device information
        /// </summary>
        public string GetInstrumentsSnapshot(string criteria)
        {
            string ret = "";

            try
            {
                // The request is sent with an empty argument map.
                ArgMap param = new ArgMap
                {
                };
                bool complete = false;

                CallApi("GetAllInstrumentsSnapshot", param, (arg) =>
                {
                    if(arg != null)
                    {
                        // The whole reply map is serialized to JSON with Newtonsoft.Json, so the
                        // returned text has whatever shape ArgMap serializes to.
                        ret = JsonConvert.SerializeObject(arg);
                    }

                    complete = true;
                },
                (msg) =>
                {
                    complete = true;
                }, 5000);

                // wait server processing callback
                WaitForApiCompleted(ref complete);
            }
            catch (Exception)
            {
                
            }

            // An empty string means no successful reply. It is also returned when connecting
            // fails, since the catch swallows the exception.
            return ret;
        }

        #endregion

        #endregion

        /// <summary>
        /// Call API to get non-config key value
        /// Only valid for DiscoveryServiceName&amp;ConnectionExpertUiName
        /// </summary>
        private string GetSpecificNonConfigValue(string key)
        {
            // Returns empty on any failure and null if the reply value is not a string; both count
            // as not set in the two name properties that call this.
            string ret = string.Empty;

            try
            {
                DorbelioSetupData<string, object> argument = new DorbelioSetupData<string, object>();
                argument.AddData("GetSpecificNonConfigKey", key);
                var param = argument.ConvertToArgMap();
                bool complete = false;

                CallApi("GetSpecificNonConfigKeyValue_Method", param, (arg) =>
                {
                    // The same key carries the requested name out and the looked-up value back.
                    ret = arg.GetDataFromArgMap("GetSpecificNonConfigKey") as string;
                    complete = true;
                },
                (msg) =>
                {
                    complete = true;
                }, 5000);

                // wait server processing callback
                WaitForApiCompleted(ref complete);
            }
            catch (Exception)
            {

            }

            return ret;
        }
    }
}
