/*
 * Process entry point that hands one LegacyDiscoveryService instance to ServiceBase.Run, which
 * blocks while the service control manager dispatches start and stop to it.
 */
using System.ServiceProcess;

namespace Connectivity.LegacyDiscoveryService {
    static class LegacyDiscoveryServiceMain {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main() {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new LegacyDiscoveryService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
