/*
 * Runs a periodic loop on a background task that refreshes the GPIB PCI interfaces held in the
 * discovery model. Each pass reads the model's GpibPci interfaces, the interfaces the config DLL
 * reports and any interfaces in the device I/O config file. For each model interface it tracks
 * auto-poll and mitigation state across passes, applies config-file changes, and then asks the
 * discovery engine to either discover devices or verify the interface. It requests an
 * auto-configure when the config DLL reports an interface the model lacks. The loop ends when the
 * cancellation token is signalled.
 */
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.GPIB;
using ConnectionExpert.Server.Framework.IO;
using Connectivity.Common;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ConnectionExpert.Server.Components.GpibPci
{
    /// <summary>
    /// Builds its dependencies once in the constructor, and only the single TimedDiscovery task
    /// uses them, so that task is their only reader.
    /// </summary>
    internal class BackgroundProcessGpibPci : DiscoveryBackgroundProcess
    {
        /// <summary>
        /// Wait between passes in milliseconds; TimedDiscovery clamps it before the loop starts.
        /// </summary>
        private int mDiscoveryTime;
        private IInstrumentDiscoveryEngine mEngine;
        private IConfigDll mConfigDll;
        private IInterfaceAgent mAgent;
        private ConnectionExpert.Server.Framework.IO.IIORemoteClientFactory mIoRemoteClientFactory;
        private readonly IConfiguration mConfiguration;
        private ILogger mLogger;
        private IMitigationAdapter mMitigationAdapter;
        private IDeviceIoConfig mDeviceIoConfig;
        private readonly IServiceProvider mServiceProvider;

        /// <summary>
        /// Resolves every service up front; the config DLL and interface agent are looked up under
        /// this agent's id, so they are the GpibPci-specific registrations.
        /// </summary>
        public BackgroundProcessGpibPci(
            IServiceProvider serviceProvider,
            IConfiguration configuration,
            ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            mConfiguration = configuration;
            mDiscoveryTime = mConfiguration.TimedDiscoveryGpibPciMs();
            mEngine = ServiceProviderExtensions.GetService<IInstrumentDiscoveryEngine>(mServiceProvider);
            mConfigDll = ServiceProviderExtensions.GetService<IConfigDll>(mServiceProvider, IoAgentModuleGpibPci.GetAgentId());
            mAgent = ServiceProviderExtensions.GetService<IInterfaceAgent>(mServiceProvider, IoAgentModuleGpibPci.GetAgentId()); 
            mIoRemoteClientFactory = ServiceProviderExtensions.GetService<IIORemoteClientFactory>(mServiceProvider);
            mMitigationAdapter = ServiceProviderExtensions.GetService<IMitigationAdapter>(mServiceProvider);
            mLogger = LoggerFactoryExtensions.CreateLogger<BackgroundProcessGpibPci>(loggerFactory);
            mDeviceIoConfig = ServiceProviderExtensions.GetService<IDeviceIoConfig>(mServiceProvider);
        }

        public override string AgentName
        {
            get { return IoAgentModuleGpibPci.GetAgentId(); }
        }

        /// <summary>
        /// Starts the loop and returns at once; the task is not awaited or stored, so stopping
        /// relies only on the cancellation token.
        /// </summary>
        public override void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            Task.Factory.StartNew(() => TimedDiscovery(cancellationToken));
        }

        private void TimedDiscovery(CancellationToken cancellationToken)
        {
            mLogger.LogInformation("TimedDiscovery thread started - DiscoveryTime = {0} milliseconds.",
                                        mDiscoveryTime);

            // A value of zero or less becomes -1, which WaitOne treats as an infinite wait, so the
            // loop body never runs and the thread just waits for cancellation.
            if (mDiscoveryTime <= 0)
            {
                mDiscoveryTime = -1; // Infinite Wait
            }

            // honor registry dwNameServer's minimum value of 10 seconds
            int nameServerSeconds = 10; // Timeout for NSClient getInterface
            // Positive values under 10000 are raised to 10000, for example 5000 becomes 10000,
            // while the default 15000 is left unchanged.
            if (mDiscoveryTime > 0 && mDiscoveryTime < (nameServerSeconds * 1000))
            {
                mDiscoveryTime = nameServerSeconds * 1000;
            }

            // Both dictionaries are keyed by the model interface object and live for the whole
            // loop, so state from one pass can be compared with the next.
            var previousAutoPollSettings = new Dictionary<ModelInterface, bool>();
            var previousMitigationState = new Dictionary<ModelInterface, bool>();
            WaitHandle cancelHandle = cancellationToken.WaitHandle;
            // WaitOne returns true once cancellation is signalled, ending the loop; otherwise it
            // times out after mDiscoveryTime and one pass runs.
            while (!cancelHandle.WaitOne(mDiscoveryTime))
            {
                // While mPausing is set, passes are skipped, but the wait still repeats.
                if (!mPausing)
                {
                    try
                    {
                    string interfaceList = string.Empty;
                    // The model snapshot is taken before the DLL query, so interfaces added by a
                    // later AutoConfigure are only seen on the next pass.
                    var availableInterfaces = GetRelevantInterfacesFromModel();
                    
                    // Initialize the library 
                    mConfigDll.InitializeDll();
                    // The DLL is initialized only around this one query and uninitialized right
                    // after it, so each pass pays the setup cost but holds nothing open between
                    // waits.
                    var currentInterfaces = mConfigDll.GetAvailableInterfaces();
                    mConfigDll.UninitializeDll();

                    List<ModelInterface> configFileInterfaces = new List<ModelInterface>();
                    // Without a device I/O config service or file, the list stays empty and the
                    // reconfiguration step below is skipped.
                    if(mDeviceIoConfig != null && mDeviceIoConfig.ConfigFileExists)
                    {
                        configFileInterfaces = mDeviceIoConfig.GetGpibPciInterfaces();
                    }

                    foreach (var modelInterface in availableInterfaces)
                    {
                        // Store the value of AutoPollForDevices the first time it is retrieved, then keep track of subsequent times.
                        // Raise a message if the value changes so we can better support diagnosing users issues.
                        bool lastAutoPollSetting = false;
                        bool defaultAutoPollSetting = modelInterface.AutoPollForDevices;
                        // On first sight lastAutoPollSetting takes the current value, so the
                        // change message below can only fire from the second pass on.
                        if (previousAutoPollSettings.ContainsKey(modelInterface))
                        {
                            lastAutoPollSetting = previousAutoPollSettings[modelInterface];
                        }
                        else
                        {
                            lastAutoPollSetting = modelInterface.AutoPollForDevices;
                            mLogger.LogInformation("*** AutoPollForDevices initially set to {0} on {1}", defaultAutoPollSetting, modelInterface.VisaInterfaceId);
                        }

                        previousAutoPollSettings[modelInterface] = defaultAutoPollSetting;

                        if (lastAutoPollSetting != defaultAutoPollSetting)
                        {
                            mLogger.LogInformation("*** AutoPollForDevices changed to {0} on {1}", defaultAutoPollSetting, modelInterface.VisaInterfaceId);
                        }

                        bool discover = modelInterface.AutoPollForDevices;

                        // An explicit user override skips the mitigation check entirely, so
                        // discovery then follows AutoPollForDevices alone.
                        if ((!modelInterface.ExplicitUserAutoPollOverride) && discover)
                        {
                            bool lastMitigationSetting = false;
                            // With no stored state the last value counts as false, so a mitigation
                            // already required on the first pass sends its message once.
                            if(previousMitigationState.ContainsKey(modelInterface))
                            {
                                lastMitigationSetting = previousMitigationState[modelInterface];
                            }

                            bool isMitigationRequired = mMitigationAdapter.IsMitigationRequired(modelInterface, "Mitigation_GpibAutoScanDisabled_Id");
                            // Messages go out only on a change of state, so a mitigation that
                            // stays required is not re-sent every pass.
                            if(isMitigationRequired != lastMitigationSetting)
                            {
                                if(isMitigationRequired)
                                {
                                    mMitigationAdapter.SendMitigationMessages(modelInterface, "Mitigation_GpibAutoScanDisabled_Id");
                                }
                                else
                                {
                                    mMitigationAdapter.SendMitigationRevokeMessage(modelInterface, "Mitigation_GpibAutoScanDisabled_Id");
                                }
                                mLogger.LogInformation("AutoPoll mitigation for {0} now {1}.", modelInterface.VisaName, isMitigationRequired);
                            }

                            previousMitigationState[modelInterface] = isMitigationRequired;
                            
                            // A required mitigation suppresses discovery for this pass, leaving
                            // only verification below.
                            if (isMitigationRequired)
                            {
                                discover = false;
                            }
                        }

                        bool interfaceReconfigured = false;
                        if (configFileInterfaces.Count > 0) {
                            var modelIntfGPIB = modelInterface as ModelInterfaceGpibPci;
                            foreach(ModelInterface cfile in configFileInterfaces) {
                                var cfileGPIB = cfile as ModelInterfaceGpibPci;
                                // A config-file entry matches either by equivalence or by the same
                                // VISA interface id; only the first match is used, due to the
                                // break.
                                if (cfileGPIB.IsEquivalent(modelIntfGPIB) || cfileGPIB.VisaInterfaceId.Equals(modelIntfGPIB.VisaInterfaceId)) {
                                    // When the file's values differ, they are copied onto the
                                    // model interface and the interface is verified right away.
                                    if (isConfigurablePropertiesChanged(modelIntfGPIB, cfileGPIB)) {
                                        UpdateConfigurableProperties(modelIntfGPIB, cfileGPIB);
                                        interfaceReconfigured = true;
                                        mEngine.Verify(modelInterface);
                                    }
                                    break;
                                }
                            }
                        }
                        // Discovery runs only when polling is allowed and no external sessions are
                        // open on the interface; the names gathered in interfaceList are not used
                        // after this.
                        if (discover && !InterfaceHasOpenSessions(modelInterface))
                        {
                            interfaceList += string.Format(" {0}", modelInterface);
                            mEngine.Discovery(modelInterface);
                        }
                        else if (!interfaceReconfigured)
                        {
                            mEngine.Verify(modelInterface);
                        }
                    }

                    // One unmatched interface is enough to request an auto-configure, and the
                    // break keeps it to one request per pass.
                    foreach (var guiInterface in currentInterfaces)
                    {
                        // compare currentInterfaces with availableInterfaces and call IInstrumentDiscoveryEngine.AutoConfigure() if needed
                        if (!InterfacePresent(guiInterface, availableInterfaces))
                        {
                            mLogger.LogInformation(String.Format("### Registry: RequestAutoConfig {0}.", guiInterface));

                            mEngine.AutoConfigure(mAgent);
                            break;
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        mLogger.LogInformation("TimedDiscovery iteration failed: {0}", ex);
                    }
                }
            }

            mLogger.LogInformation(String.Format("=== TimedDiscovery thread finished - DiscoveryTime = {0} milliseconds.", mDiscoveryTime));
        }

        /// <summary>
        /// Returns a new list of the model elements for this agent that are GpibPci interfaces; all
        /// other element types are dropped.
        /// </summary>
        private IEnumerable<ModelInterface> GetRelevantInterfacesFromModel()
        {
            var modelIntfs = mEngine.RequestRepository().GetElementsForAgent(IoAgentModuleGpibPci.GetAgentId());

            List<ModelInterfaceGpibPci> gpibIntfs = new List<ModelInterfaceGpibPci>();
            foreach (var intf in modelIntfs)
            {
                var gpibIntf = intf as ModelInterfaceGpibPci;
                if (gpibIntf != null)
                {
                    gpibIntfs.Add(gpibIntf);
                }
            }

            return gpibIntfs;
        }

        /// <summary>
        /// Returns true at the first model interface equivalent to interfaceToCheck; if either side
        /// is not a GpibPci interface it never matches, and an empty list gives false.
        /// </summary>
        private bool InterfacePresent(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfaces)
        {
            bool found = false;

            foreach (ModelInterface intf in interfaces)
            {
                ModelInterfaceGpibPci interfaceGpibToCheck = interfaceToCheck as ModelInterfaceGpibPci;
                ModelInterfaceGpibPci intfGpib = intf as ModelInterfaceGpibPci;

                if (interfaceGpibToCheck != null && intfGpib != null && interfaceGpibToCheck.IsEquivalent(intfGpib))
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Checks to see if the interface has open sessions, and returns true if
        /// it has sessions that were created by an external consumer.
        /// </summary>
        /// <param name="interfaceInModel">The interface to check for open sessions
        /// against.</param>
        /// <returns>True if external open sessions are currently active, false otherwise.</returns>
        private bool InterfaceHasOpenSessions(ModelInterface interfaceInModel)
        {
            // Interfaces that do not auto-discover devices are reported as having no sessions, so
            // no SICL session is opened for them.
            if (!interfaceInModel.AutoDiscoverDevices)
            {
                return false;
            }

            int ifcNas = 0, systemSessionCount = 0;
            uint devSid = 0;
            // If no remote client is available, both counters stay zero and the method returns
            // false.
            IIORemoteClient remoteClient = mIoRemoteClientFactory.GetRemoteKeysightVisaClient();
            if (remoteClient != null)
            {
                remoteClient.SetUseKeysightVisa(true);
                int siclDeviceSession = 0;
                siclDeviceSession = remoteClient.SiclOpen(interfaceInModel.SiclInterfaceId);
                // A not-found result skips the queries, but the client is still handed back to the
                // factory below.
                if (siclDeviceSession != IOConstants.VI_ERROR_RSRC_NFOUND)
                {
                    // A 2000 ms timeout bounds each query on this session.
                    remoteClient.SiclItimeout(siclDeviceSession, 2000);

                    int[] sysInfo = new int[2];
                    int siclStatus = -1;
                    // Queries every pair of i in 0..30 and k from -1 up to VI_MAX_SCONTROL_DEV -
                    // 1; the array is refilled before each call because the command writes its
                    // results back into it.
                    for (var i = 0; i < 31; i++)
                    {
                        for (var k = -1; k < IOConstants.VI_MAX_SCONTROL_DEV; k++)
                        {
                            sysInfo[0] = i;
                            sysInfo[1] = k;

                            siclStatus = remoteClient.SiclIcmd(siclDeviceSession, SICLConstants.I_ASYNC_GAS_SYSPRESENT, ref sysInfo);
                            if (siclStatus == SICLConstants.I_CMPL_SUCCESS)
                            {
                                // Successful queries add their first result to the session count;
                                // only the i = 0, k = -1 query also records the second result as
                                // devSid.
                                systemSessionCount += sysInfo[0];
                                if (i == 0 && k == -1)
                                { 
                                    devSid = (uint)sysInfo[1];
                                }
                            }
                        }
                    }
                    remoteClient.SiclClose(siclDeviceSession);

                }
                mIoRemoteClientFactory.UngetRemoteClient(remoteClient);
            }

            // No sessions were allocated at all.
            if (systemSessionCount == 0 && devSid > 0)
            {
                return false;
            }

            // There are sessions open - are they our sessions?
            // Our sessions account for the list of attached devices, usually 0 or 1.
            return (systemSessionCount > 0 || devSid > 1);
        }

        /// <summary>
        /// Copies the compared settings from the config-file interface onto the model interface; an
        /// AtnDelay of 0 means unset, so the existing delay is kept, and a null on either side
        /// leaves everything unchanged.
        /// </summary>
        private static void UpdateConfigurableProperties(ModelInterfaceGpibPci existingInterface, ModelInterfaceGpibPci newInterface)
        {
            if (existingInterface != null && newInterface != null)
            {
                existingInterface.DeviceDiscoveryEnabled = newInterface.DeviceDiscoveryEnabled;
                existingInterface.Hidden = newInterface.Hidden;
                existingInterface.LogicalUnit = newInterface.LogicalUnit;
                existingInterface.SystemController = newInterface.SystemController;
                existingInterface.AutoDiscoverDevices = newInterface.AutoDiscoverDevices;
                existingInterface.StaticallyDefined = newInterface.StaticallyDefined;
                existingInterface.SiclInterfaceId = newInterface.SiclInterfaceId;
                existingInterface.VisaInterfaceId = newInterface.VisaInterfaceId;
                if (newInterface.AtnDelay != 0)
                {
                    existingInterface.AtnDelay = newInterface.AtnDelay;
                }
            }
        }

        /// <summary>
        /// Reports true when a setting differs or either argument is null; AtnDelay counts as
        /// unchanged when the new value is 0, for example 5 against 0 gives false, while 5 against
        /// 7 gives true.
        /// </summary>
        private static bool isConfigurablePropertiesChanged(ModelInterfaceGpibPci existingInterface, ModelInterfaceGpibPci newInterface)
        {
            bool isChanged = true;
            if (existingInterface != null && newInterface != null)
            {
                if (existingInterface.DeviceDiscoveryEnabled == newInterface.DeviceDiscoveryEnabled)
                {
                    if (existingInterface.Hidden == newInterface.Hidden)
                    {
                        if (existingInterface.SystemController == newInterface.SystemController)
                        {
                            if (existingInterface.AutoDiscoverDevices == newInterface.AutoDiscoverDevices)
                            {
                                if (existingInterface.StaticallyDefined == newInterface.StaticallyDefined &&
                                    existingInterface.SiclInterfaceId == newInterface.SiclInterfaceId &&
                                    existingInterface.VisaInterfaceId == newInterface.VisaInterfaceId)
                                {
                                    if (newInterface.AtnDelay == 0 || existingInterface.AtnDelay == newInterface.AtnDelay)
                                    {
                                        isChanged = false;
                                    }
                                    else
                                    {
                                        isChanged = true;
                                    }
                                    
                                }
                            }
                        }
                    }
                }
            }

            return isChanged;
        }

    }

}
