namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Linq;
    using ConnectionExpert.Client.InstrumentShared;

    /// <summary>
    /// The extension for <see cref="AutoDiscoveryInfoViewModel" /> .
    /// </summary>
    public static class DiscoveryInfoExtensions
    {
        /// <summary>
        /// Initializes the discovery information by agent.
        /// </summary>
        /// <param name="discoveryInfo">The discovery information.</param>
        /// <param name="agentName">Name of the agent.</param>
        /// <exception cref="System.ArgumentNullException">If discoveryInfo is null.</exception>
        /// <exception cref="System.ArgumentNullException">If agentName is null or empty.</exception>
        public static void InitializeByAgent(this AutoDiscoveryInfoViewModel discoveryInfo, string agentName)
        {
            if (discoveryInfo == null)
            {
                throw new ArgumentNullException("discoveryInfo");
            }

            if (string.IsNullOrEmpty(agentName))
            {
                throw new ArgumentNullException("agentName");
            }

            if (agentName.ToLower().Contains("gpib"))
            {
                discoveryInfo.IsAutoScanEnabled = true;
            }
            else if (agentName == "IoAgentAsrl")
            {
                discoveryInfo.IsEnabled = false;
            }
        }

        /// <summary>
        /// Binds the discovery information.
        /// </summary>
        /// <param name="intfc">The interface view model.</param>
        /// <param name="discoveryInfoRepository">The discovery information repository.</param>
        /// <exception cref="System.ArgumentNullException">Throws if intfc is null or discoveryInfoRepository is null.</exception>
        public static void BindDiscoveryInfo(this InterfaceViewModel intfc, IInterfaceDiscoveryInfoRepository discoveryInfoRepository)
        {
            if (null == intfc)
            {
                throw new ArgumentNullException("intfc");
            }

            if (null == discoveryInfoRepository)
            {
                throw new ArgumentNullException("discoveryInfoRepository");
            }

            if (discoveryInfoRepository != null)
            {
                var discoveryInfo = intfc.DiscoveryInfo;
                var agentName = intfc.AgentName;
                discoveryInfo.InitializeByAgent(agentName);
                InterfaceDiscoveryInfoModel discoveryInfoModel;
                if (discoveryInfoRepository.TryGet(intfc.PersistentId, out discoveryInfoModel))
                {
                    discoveryInfo.AutoDiscovery = discoveryInfoModel.AutoDiscovery;
                    discoveryInfo.AutoPoll = discoveryInfoModel.AutoScan;
                    discoveryInfo.AutoPollOverride = discoveryInfoModel.ExplicitUserAutoPollOverride;
                    discoveryInfo.UpdateMessage();
                }
            }
        }
    }
}
