/*
 * Install tools find this class through RunInstaller, and InitializeComponent sets up the service
 * and process installers.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace Connectivity.LegacyDiscoveryService {
    [RunInstaller(true)]
    public partial class LegacyDiscoveryServiceInstaller : Installer {
        public LegacyDiscoveryServiceInstaller() {
            InitializeComponent();
        }
    }
}
