namespace ConnectionExpert.Server.Components.GPIB
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;
    using ConnectionExpert.Server.Framework.IO;
    using Connectivity.Common;

    /// <summary>
    /// Background process to watch for GPIB-USB interface events in an event-driven manner.
    /// </summary>
    internal class BackgroundProcessGpibUsb : DiscoveryBackgroundProcess
    {
        /// <summary>
        /// The timer period between automatic discovery checks for the GPIB-USB I/O Agent.
        /// </summary>
        private int mDiscoveryTime;

        /// <summary>
        /// The instrument discovery engine.
        /// </summary>
        private readonly IInstrumentDiscoveryEngine mEngine;
        private readonly IRegistryWatcher mWatcher;
        private readonly IConfigDll mConfigDll;
        private readonly IInterfaceAgent mAgent;
        private readonly IIORemoteClientFactory mIoRemoteClientFactory;
        private readonly IMitigationAdapter mMitigationAdapter;
        private readonly ILogger mLogger;
        private readonly IConfiguration mConfiguration;
        private readonly IServiceProvider mServiceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="BackgroundProcessGpibUsb" /> class.
        /// </summary>
        /// <param name="serviceProvider">Instance of the service provider</param>
        /// <param name="configuration">The configuration to use.</param>
        /// <param name="loggerFactory">The logger factory to use.</param>
        public BackgroundProcessGpibUsb(
            IServiceProvider serviceProvider,
            IConfiguration configuration,
            ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            mConfiguration = configuration;
            mDiscoveryTime = configuration.TimedDiscoveryGpibUsbMs();

            mEngine = serviceProvider.GetService<IInstrumentDiscoveryEngine>();
            mWatcher = serviceProvider.GetService<IRegistryWatcher>();
            mWatcher.Path = configuration.GpibUsbRegistryPath();
            mConfigDll = serviceProvider.GetService<IConfigDll>(IoAgentModuleGpibUsb.GetAgentId());
            mAgent = serviceProvider.GetService<IInterfaceAgent>(IoAgentModuleGpibUsb.GetAgentId());
            mIoRemoteClientFactory = serviceProvider.GetService<IIORemoteClientFactory>();
            mMitigationAdapter = serviceProvider.GetService<IMitigationAdapter>();
            mLogger = loggerFactory.CreateLogger<IoAgentModuleGpibUsb>();
        }

        public override string AgentName => IoAgentModuleGpibUsb.GetAgentId();

        /// <inheritdoc/>
        public override void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            // Monitor the registry for instrument changes.
            Task.Factory.StartNew(() => this.EventWatcherTask(cancellationToken));

            // Regular checks to update availability of devices on interfaces.
            Task.Factory.StartNew(
                () => this.TimedDiscovery(cancellationToken),
                cancellationToken,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Current);
        }

        /// <summary>
        /// Will periodically scan for new devices. This is required because we don't get events when a new
        /// device is plugged in, only when the interface configuration changes.
        /// </summary>
        /// <param name="cancellationToken">Used to stop the background task.</param>
        private void TimedDiscovery(CancellationToken cancellationToken)
        {
            // 0 == do nothing, negative = do nothing,
            if (this.mDiscoveryTime <= 0)
            {
                this.mDiscoveryTime = -1;
            }

            // A time between 1 and 9999 milliseconds is a bit too short, so we'll just bump it up to 10 seconds.
            int MinimumTimer = 10000;

            if ((this.mDiscoveryTime > 0) && (this.mDiscoveryTime < MinimumTimer))
            {
                this.mDiscoveryTime = MinimumTimer;
            }

            this.mLogger.LogInformation($"TimedDiscovery thread started - DiscoveryTime = {mDiscoveryTime} milliseconds.");

            var previousAutoPollForDevices = new Dictionary<ModelInterface, bool>();

            var interfaceMitigationStateMap = new Dictionary<ModelInterface, bool>();

            var waitHandle = cancellationToken.WaitHandle;

            // Returns false until it is time to exit (user stops the service) or the timeout elapses.
            while (!waitHandle.WaitOne(this.mDiscoveryTime))
            {
                if (this.mPausing)
                {
                    continue;
                }

                // this kind of hack to limit logging.
                string interfacesChecked = string.Empty;

                // Call TimedDiscovery for auto-poll capable interfaces.
                foreach (ModelInterface modelInterface in this.GetRelevantInterfacesFromModel())
                {
                    bool prev = false;
                    var autoPollForDevices = modelInterface.AutoPollForDevices;

                    if (previousAutoPollForDevices.ContainsKey(modelInterface))
                    {
                        prev = previousAutoPollForDevices[modelInterface];
                    }
                    else
                    {
                        prev = modelInterface.AutoPollForDevices;
                        this.mLogger.LogInformation($"*** AutoPollForDevices initially set to {autoPollForDevices} on {modelInterface.VisaInterfaceId}");
                    }

                    previousAutoPollForDevices[modelInterface] = autoPollForDevices;

                    if (prev != autoPollForDevices)
                    {
                        this.mLogger.LogInformation($"*** AutoPollForDevices changed to {autoPollForDevices} on {modelInterface.VisaInterfaceId}");
                    }

                    var userApPoll = modelInterface.AutoPollForDevices;

                    // only mitigate mitigate autopoll if the user hasn't explicitly set it true
                    // also don't adjust user-manipulated model autoscan
                    bool adjustAP = !modelInterface.ExplicitUserAutoPollOverride;

                    if (adjustAP & userApPoll)
                    {
                        bool prevAPState = false;

                        if (interfaceMitigationStateMap.ContainsKey(modelInterface))
                        {
                            prevAPState = interfaceMitigationStateMap[modelInterface];
                        }

                        bool state = this.mMitigationAdapter.IsMitigationRequired(modelInterface, EnumMitigationIds.Mitigation_GpibAutoScanDisabled_Id);

                        if (state != prevAPState)
                        {
                            if (state)
                            {
                                this.mMitigationAdapter.SendMitigationMessages(modelInterface, EnumMitigationIds.Mitigation_GpibAutoScanDisabled_Id);
                            }
                            else
                            {
                                this.mMitigationAdapter.SendMitigationRevokeMessage(modelInterface, EnumMitigationIds.Mitigation_GpibAutoScanDisabled_Id);
                            }

                            this.mLogger.LogInformation($"AutoPoll mitigation for {modelInterface.VisaName} now {state}.");
                        }

                        interfaceMitigationStateMap[modelInterface] = state;

                        if (state)
                        {
                            userApPoll = false;
                        }
                    }

                    if (userApPoll == false)
                    {
                        continue;
                    }

                    var modelGpibInterface = modelInterface as ModelInterfaceGpibUsb;

                    // don't autoscan failed interfaces
                    if (!modelGpibInterface.Failed)
                    {
                        if (!this.InterfaceHasOpenSessions(modelInterface) || modelGpibInterface.NewlyConfigured)
                        {
                            modelGpibInterface.NewlyConfigured = false;

                            // this a bit hacky because of the way we were logging and checking for an empty
                            // log message found below.
                            interfacesChecked += $" {modelInterface}";

                            this.mEngine.Discovery(modelInterface);
                        }
                    }
                }

                _ = interfacesChecked != string.Empty;
            }

            this.mLogger.LogInformation($"=== TimedDiscovery thread finished - DiscoveryTime = {mDiscoveryTime} milliseconds.");
        }

        /// <summary>
        /// Monitor the registry for changes. The event handler will be invoked when a change occurs
        /// creates background thread for auto discovery that can be stopped by stopping instance of ServerComponent.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        private void EventWatcherTask(CancellationToken cancellationToken)
        {
            this.mWatcher.WatcherEvent += this.Watcher_WatcherEvent;
            this.mWatcher.Start();
            cancellationToken.WaitHandle.WaitOne();
            this.mWatcher.Stop();
            this.mWatcher.WatcherEvent -= this.Watcher_WatcherEvent;
        }

        /// <summary>
        /// This commonly gets called by the ConfigDll when something has changed that might affect the configuration, and we need to update.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Watcher_WatcherEvent(object sender, EventArgs e)
        {
            // Run this section in a separate task. This way, the watchdog thread isn't waiting.
            Task.Factory.StartNew(() => {
                    try {
                        IEnumerable<ModelInterface> interfacesInModel =  // This is all interfaces configured in the model db
                            this.GetRelevantInterfacesFromModel();  // GPIB interfaces, agentid="gpib"
                        IEnumerable<ModelInterface> interfacesAvailable =
                            this.mConfigDll.GetAvailableInterfaces(); // Get all GPIB interfaces, incl user-configured
                        this.ProcessDeviceChanges(interfacesInModel, interfacesAvailable);
                    } catch (NullReferenceException ex)  // This exception comes from ConfigDll (interface reat time)
                    {
                        ex.Handle(this.mLogger, "");   // Ignore registry error, wait for next change event
                    }
                });
        }

        /// <summary>
        /// Process the changes to GPIB-USB interfaces
        /// </summary>
        /// <param name="interfacesInModel">List of config file GPIB-USB interfaces</param>
        /// <param name="interfacesInRegistry">List of current GPIB-USB interfaces in the registry</param>
        private void ProcessDeviceChanges(
            IEnumerable<ModelInterface> interfacesInModel,
            IEnumerable<ModelInterface> interfacesInRegistry)
        {
            foreach (var modelInterface in interfacesInModel)
            {
                // Verify may determine that an interface is changed and go into a polling
                // loop until the interface has been restored.  All other verifies are queued
                // and this is the reason that we want to Verify the interfaces that are still
                // part of the model:  either they need restoration, or they do not and the verify
                // will result in the verify-queue being cleared...
                this.mLogger.LogInformation($"### Model: RequestVerify {modelInterface}.");
                this.mEngine.Verify(modelInterface);
            }

            foreach (var registeredInterface in interfacesInRegistry)
            {
                // See if this item in the registry is loaded in the model
                if (!this.InterfacePresent(registeredInterface, interfacesInModel))
                {
                    // New interface on the regsitry that isn't in our model.  Add to our model!
                    int delayMs = 0;

                    // Wait for the dust to settle after a lot of registry changes
                    Thread.Sleep(delayMs);

                    this.mLogger.LogInformation($"### Registry: RequestAutoConfig {registeredInterface} after {delayMs} millisceond delay.");


                    // For Registry events we need to consider *all* GPIB-USB interfaces, so we pass
                    // the agent, our interface instance being of no utility.
                    this.mEngine.AutoConfigure(this.mAgent);
                    return;  // AutoConfigure covers all interfaces, so we're done
                }
            }
        }

        /// <summary>
        /// Determine whether a specific interface is present in a list of interfaces
        /// </summary>
        /// <param name="interfaceToCheck">The interface to test</param>
        /// <param name="interfaces">The list of interfaces to search</param>
        /// <returns></returns>
        private bool InterfacePresent(
            ModelInterface interfaceToCheck,
            IEnumerable<ModelInterface> interfaces)
        {
            var found = false;
            
            foreach (ModelInterface interfaceToSearch in interfaces)
            {
                if ((interfaceToCheck is ModelInterfaceGpibUsb vFindInterface) &&
                    ((interfaceToSearch is ModelInterfaceGpibUsb modelIntf)) &&
                    (vFindInterface.IsEquivalent(modelIntf)))
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        /// <summary>
        /// Get the GPIB-USB interfaces configured in the Connection Expert model database
        /// </summary>
        /// <returns>List of relevant GPIB-USB interfaces</returns>
        private IEnumerable<ModelInterface> GetRelevantInterfacesFromModel()
        {
            IEnumerable<ModelElement> configElementList = this.mEngine.RequestRepository().GetElementsForAgent(IoAgentModuleGpibUsb.GetAgentId());

            foreach (ModelElement element in configElementList)
            {
                if (element is ModelInterfaceGpibUsb modelInterface)
                {
                    yield return modelInterface;
                }
            }
        }

        private bool InterfaceHasOpenSessions(ModelInterface interfaceInModel)
        {
            //AutoDiscover really means open interface ourselves to look, so this is a deviation from previous
            // behavior where we wouldn't trigger autoscan if AD was off but there were external sessions.
            // I don't think this is a break of current spec.
            if (!interfaceInModel.AutoDiscoverDevices) return false;

            int firstVisaOpen = 0;
            int totalVisaOpen = 0;

            using (IIORemoteClient ioClient = this.mIoRemoteClientFactory.GetRemoteKeysightVisaClient())
            {
                if (ioClient != null)
                {
                    ioClient.SetUseKeysightVisa(true);
                    int session = ioClient.SiclOpen(interfaceInModel.SiclInterfaceId);

                    if (session != 0)
                    {
                        const int TIMEOUT = 2000; // Timeout, ms
                        ioClient.SiclItimeout(session, TIMEOUT);

                        var r = new int[2];

                        for (int priAdr = 0; priAdr < 31; priAdr++)
                        {
                            for (int secAdr = -1; secAdr < 31; secAdr++) // (-1 means no secondary address)
                            {
                                r[0] = priAdr;
                                r[1] = secAdr;

                                if (ioClient.SiclIcmd(session, 41, ref r) == 0)
                                {
                                    totalVisaOpen += r[0];

                                    if (priAdr == 0 && secAdr == -1)
                                    {
                                        firstVisaOpen = r[1];
                                    }
                                }
                            }
                        }

                        ioClient.SiclClose(session);
                    }

                    this.mIoRemoteClientFactory.UngetRemoteClient(ioClient);
                }
            }

            int firstVisa = 2;  // Known special case that answers to "*IDN?" - VISA assigned
            int testVisa = 0;   // Catches any "*IDN?" success - VISA assigned

            return (totalVisaOpen > testVisa) || (firstVisaOpen > firstVisa);

        }

    }
}
