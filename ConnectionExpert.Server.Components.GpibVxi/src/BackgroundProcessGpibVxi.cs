using System;
using System.Threading;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.GpibVxi
{
    /// <summary>
    /// The GpibVxi discovery background process
    /// </summary>
    public class BackgroundProcessGpibVxi : DiscoveryBackgroundProcess
    {
        /// <summary>
        /// ProcessDescription Agent name from the IIoAgent.GetAgentName
        /// </summary>
        public override string AgentName
        {
            get { throw new NotSupportedException(); }
        }

        public override void StartBackgroundProcessing(CancellationToken token)
        {
            throw new NotSupportedException();
        }
    }
}
