/*
 * Forwards the service's start and stop events to an DorbelioSetupClient as discovery startup and
 * shutdown actions. OnStart returns at once and hands the startup call to a background thread that
 * first waits two seconds, while OnStop sends shutdown on the calling thread. Each call uses its
 * own client, disposed afterwards.
 */
using Connectivity.DorbelioSetupComponent;
using System.Threading;
using System.ServiceProcess;

namespace Connectivity.LegacyDiscoveryService {
    public partial class LegacyDiscoveryService : ServiceBase {
        public LegacyDiscoveryService() {
            InitializeComponent();
        }

        protected override void OnStart(string[] args) {
            // Notes: We add a delay in the service started because if we create an instance of the DorbelioSetupClient
            // too quickly, the named-pipe client connection doesn't get established (deadlock) and the DiscoveryServiceControl call will time out.
            Thread discoveryThread = new Thread(OnStartThread);
            // Background, so this thread cannot keep the process alive after the service stops.
            discoveryThread.IsBackground = true;
            discoveryThread.Start();
        }
        protected override void OnStop() {

            using (DorbelioSetupClient dorbelioClient = new DorbelioSetupClient()) {
                dorbelioClient.DiscoveryServiceControl(Connectivity.DorbelioSetupComponent.DorbelioControlAction.DiscoveryServiceShutdown);
            }
        }


        private void OnStartThread() {
            Thread.Sleep(2000);
            using (DorbelioSetupClient dorbelioClient = new DorbelioSetupClient()) {
                dorbelioClient.DiscoveryServiceControl(Connectivity.DorbelioSetupComponent.DorbelioControlAction.DiscoveryServiceStartup);
            }
        }
    }
}
