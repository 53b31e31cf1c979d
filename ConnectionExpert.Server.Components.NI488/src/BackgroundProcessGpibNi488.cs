using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Components.GPIB;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.NI488
{
    class BackgroundProcessGpibNi488 : DiscoveryBackgroundProcess
    {
        /// <summary>
        /// The amount of time to wait between discovery cycles.  
        /// </summary>
        private int mDiscoveryTime;

        /// <summary>
        /// The engine.
        /// </summary>
        private IInstrumentDiscoveryEngine mEngine;

        /// <summary>
        /// The Config DLL service.
        /// </summary>
        private IConfigDll mConfigDll;

        /// <summary>
        /// The nonconfig data manager service.
        /// </summary>
        private INonconfigDataStore mNonconfigDataManager;

        /// <summary>
        /// The interface agent service.
        /// </summary>
        private IInterfaceAgent mAgent;

        private ILogger mLogger;
        private readonly IConfiguration mConfiguration;
        private readonly IServiceProvider mServiceProvider;

        public BackgroundProcessGpibNi488(IServiceProvider serviceProvider, IConfiguration configuration)
        {
            mServiceProvider = serviceProvider;
            mConfiguration = configuration;
            this.mDiscoveryTime = mConfiguration.TimedDiscoveryGpibNi488Ms();

            this.mEngine = mServiceProvider.GetService<IInstrumentDiscoveryEngine>();
            this.mConfigDll = mServiceProvider.GetService<IConfigDll>(IoAgentModuleGpibNi488.GetAgentId());
            this.mNonconfigDataManager = mServiceProvider.GetService<INonconfigDataStore>();
            this.mAgent = mServiceProvider.GetService<IInterfaceAgent>(IoAgentModuleGpibNi488.GetAgentId());
            this.mLogger = mServiceProvider.GetService<ILogger>();
        }

        public override string AgentName
        {
            get { return IoAgentModuleGpibNi488.GetAgentId(); }
        }

        public override void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            // Start a thread to do checking for changes in the interfaces of the VISA driver
            Task.Factory.StartNew(() => this.TimedInterfaceDiscovery(cancellationToken));
        }

        /// <summary>
        /// The timed interface discovery operation.  Note that this assumes we can use interface detection.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token for this thread.</param>
        private void TimedInterfaceDiscovery(CancellationToken cancellationToken)
        {
            if (this.mDiscoveryTime <= 0)
                this.mDiscoveryTime = -1;			// Disable polling -- bad enum value means no polling

            const int minPollTimeMS = 10000;
            if ((this.mDiscoveryTime > 0) && (this.mDiscoveryTime < minPollTimeMS))
                this.mDiscoveryTime = minPollTimeMS;

            this.mLogger.LogInformation($"TimedInterfaceDiscovery thread started - DiscoveryTime = {this.mDiscoveryTime} milliseconds.");

            var eventHandle = cancellationToken.WaitHandle;

            // We will try to auto-detect interfaces if the value is set in the registry			
            var detectInterfaces = true;
            var previousDetectInterfaces = !detectInterfaces;

            while (!eventHandle.WaitOne(this.mDiscoveryTime))
            {
                try
                {
                    if (this.mNonconfigDataManager != null)
                    {
                        var ncd = this.mNonconfigDataManager.GetNonconfigData();
                        if (ncd != null)
                        {
                            detectInterfaces = ncd.GetDorbelioInfo("Ni488InterfaceAutoDetect", true);
                            if (detectInterfaces != previousDetectInterfaces)
                            {
                                this.mLogger.LogInformation($"Ni488InterfaceAutoDetect = {detectInterfaces}");
                                previousDetectInterfaces = detectInterfaces;
                            }
                        }
                    }

                    if (detectInterfaces)
                    {
                        // Read the interfaces from the model and the registry
                        var interfacesInModel = this.GetRelevantInterfacesFromModel();
                        var interfacesInRegistry = this.mConfigDll.GetAvailableInterfaces();
                        this.ProcessInterfaceChanges(interfacesInModel, interfacesInRegistry);
                    }
                }
                catch (NullReferenceException ex)
                {
                    this.mLogger.LogInformation($"threw an exception: {ex.ToString()}.");
                }
            }

            this.mLogger.LogInformation($"=== TimedDiscovery thread finished - DiscoveryTime = {this.mDiscoveryTime} milliseconds.");
        }

        /// <summary>
        /// Processes the interface changes.
        /// </summary>
        /// <param name="interfacesInModel">The interfaces in the model.</param>
        /// <param name="interfacesInRegistry">The interfaces in the registry.</param>
        private void ProcessInterfaceChanges(IEnumerable<ModelInterface> interfacesInModel, IEnumerable<ModelInterface> interfacesInRegistry)
        {
            //Step 1: Verify all the models that we have, so that we update support and enablement based on the registry
            foreach (var devIntf in interfacesInModel)
                this.mEngine.Verify(devIntf);

            // Look for a difference.  The registry may have boards that are not in the model yet
            foreach (var devIntf in interfacesInRegistry)
                if (!this.InterfacePresent(devIntf, interfacesInModel))
                {
                    // This board is not in the model.  We need to run the auto-detection code to pick this up.
                    this.mLogger.LogInformation($"### RequestAutoConfig for NiBoardNumber={((ModelInterfaceGpibNi488)devIntf).NiBoardNumber}");

                    this.mEngine.AutoConfigure(this.mAgent);
                    this.RequestDiscoveryOnNewInterface(devIntf);
                    return;
                }
        }

        /// <summary>
        /// Requests discovery on new interface.
        /// </summary>
        /// <param name="interfaceInRegistry">The interface in the registry.</param>
        private void RequestDiscoveryOnNewInterface(ModelInterface interfaceInRegistry)
        {
            // Look for this interface in the model
            int boardNumber = ((ModelInterfaceGpibNi488)interfaceInRegistry).NiBoardNumber;
            var interfaceInModel = this.mEngine.RequestRepository().GetInterfaces()
                .Where(e => e is ModelInterfaceGpibNi488 && ((ModelInterfaceGpibNi488)e).NiBoardNumber == boardNumber)
                .Select(e => ((ModelInterfaceGpibNi488)e)).FirstOrDefault();

            if (interfaceInModel != null)
            {
                this.mEngine.Discovery(interfaceInModel);
            }
            else
            {
                this.mLogger.LogError($"Interface with NiBoardNumber {boardNumber} not found in model");
            }
        }

        /// <summary>
        /// Determines whether an interface is present in a sequence of interfaces.
        /// </summary>
        /// <param name="interfaceToCheck">The interface to check for.</param>
        /// <param name="interfaces">A sequence of interfaces to check.</param>
        /// <returns>True if the interface is present in the sequence, false if not</returns>
        private bool InterfacePresent(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfaces)
        {
            bool found = false;

            foreach (var devIntf in interfaces)
            {
                var lanIntf = interfaceToCheck as ModelInterfaceGpibNi488;
                var intf = devIntf as ModelInterfaceGpibNi488;
                if ((lanIntf != null) && (intf != null) && lanIntf.IsEquivalent(intf))
                {
                    found = true;
                    break;
                }
            }

            return found;
        }

        ///<summary>
        /// The timed discovery operation.
        /// </summary>
        ///<param name = "cancellationToken">The cancellation token for this thread.</param >
        private void TimedDeviceDiscovery(CancellationToken cancellationToken)
        {
            const string NAME_OF_FUNCTION = "Ni488.TimedDeviceDiscovery";

            if (this.mDiscoveryTime <= 0)
                this.mDiscoveryTime = -1;			// Disable polling -- bad enum value means no polling

            const int minPollTimeMS = 10000;
            if ((this.mDiscoveryTime > 0) && (this.mDiscoveryTime < minPollTimeMS))
                this.mDiscoveryTime = minPollTimeMS;

            this.mLogger.LogInformation($"TimedDiscovery thread started - DiscoveryTime = {this.mDiscoveryTime} milliseconds.");

            Dictionary<ModelInterface, bool> dict = new Dictionary<ModelInterface, bool>();
            var eventHandle = cancellationToken.WaitHandle;
            while (!eventHandle.WaitOne(this.mDiscoveryTime))
            {
                if (!this.mPausing)
                {
                    string logger = string.Empty;
                    foreach (var iface in this.GetRelevantInterfacesFromModel())
                    {
                        bool initial = false;
                        bool changed_value = iface.AutoPollForDevices;

                        if (dict.ContainsKey(iface))
                        {
                            initial = dict[iface];
                        }
                        else
                        {
                            initial = iface.AutoPollForDevices;
                            this.mLogger.LogInformation($"*** {NAME_OF_FUNCTION} AutoPollForDevices initially set to {changed_value} on {iface.VisaInterfaceId}");
                        }
                        dict[iface] = changed_value;
                        if (initial != changed_value)
                        {
                            this.mLogger.LogInformation($"*** {NAME_OF_FUNCTION} AutoPollForDevices changed to {changed_value} on {iface.VisaInterfaceId}");
                        }

                        if (iface.AutoPollForDevices)
                        {
                            logger += $" {iface}";
                            this.mEngine.Discovery(iface);
                        }
                    }
                }
            }

            this.mLogger.LogInformation($"=== TimedDiscovery thread finished - DiscoveryTime = {mDiscoveryTime} milliseconds.", NAME_OF_FUNCTION);
        }

        private IEnumerable<ModelInterface> GetRelevantInterfacesFromModel()
        {
            // Go through the interfaces in the model and check them against the available collection
            var candidateElements = this.mEngine.RequestRepository().GetElementsForAgent(IoAgentModuleGpibNi488.GetAgentId());
            var candidateInterfaces = new List<ModelInterfaceGpibNi488>();
            foreach (var candidate in candidateElements)
            {
                var intf = candidate as ModelInterfaceGpibNi488;
                if (intf != null)
                    candidateInterfaces.Add(intf);
            }

            return candidateInterfaces;
        }
    }
}
