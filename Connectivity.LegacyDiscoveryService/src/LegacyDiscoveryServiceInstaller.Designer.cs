using System.ServiceProcess;

namespace Connectivity.LegacyDiscoveryService {
    partial class LegacyDiscoveryServiceInstaller {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.LegacyDiscoveryServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.LegacyDiscoveryServiceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // LegacyDiscoveryServiceProcessInstaller
            // 
            this.LegacyDiscoveryServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.LegacyDiscoveryServiceProcessInstaller.Password = null;
            this.LegacyDiscoveryServiceProcessInstaller.Username = null;
            // 
            // LegacyDiscoveryServiceInstaller
            // 
            this.LegacyDiscoveryServiceInstaller1.Description = "Shim Discovery Service for backwards compatibility";
            this.LegacyDiscoveryServiceInstaller1.DisplayName = "Agilent Instrument Discovery Service";
            this.LegacyDiscoveryServiceInstaller1.ServiceName = "AgilentInstrumentDiscoveryService";
            this.LegacyDiscoveryServiceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // LegacyDiscoveryServiceInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.LegacyDiscoveryServiceProcessInstaller,
            this.LegacyDiscoveryServiceInstaller1});

        }
        private ServiceProcessInstaller LegacyDiscoveryServiceProcessInstaller;
        private ServiceInstaller LegacyDiscoveryServiceInstaller1;
        #endregion
    }
}
