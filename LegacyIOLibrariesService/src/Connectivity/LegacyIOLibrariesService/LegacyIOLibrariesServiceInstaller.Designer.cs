using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace Connectivity.LegacyIOLibrariesService
{
    /// <summary>
    /// Installs the backwards compatible legacy service
    /// </summary>
    [RunInstaller(true)]
    public class LegacyIOLibrariesServiceInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;

        private System.ServiceProcess.ServiceProcessInstaller LegacyIOLibrariesServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller LegacyIOLibrariesServiceInstaller1;

        public LegacyIOLibrariesServiceInstaller()
            : base()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.LegacyIOLibrariesServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.LegacyIOLibrariesServiceInstaller1 = new System.ServiceProcess.ServiceInstaller();

            // 
            // LegacyIOLibrariesServiceProcessInstaller
            // 
            this.LegacyIOLibrariesServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.LegacyIOLibrariesServiceProcessInstaller.Password = null;
            this.LegacyIOLibrariesServiceProcessInstaller.Username = null;

            // 
            // LegacyIOLibrariesServiceInstaller1
            // 
            this.LegacyIOLibrariesServiceInstaller1.ServiceName = "AgilentIOLibrariesService";
            this.LegacyIOLibrariesServiceInstaller1.Description = "Shim service for backwards compatibility";
            this.LegacyIOLibrariesServiceInstaller1.DisplayName = "Agilent IO Libraries Service";
            this.LegacyIOLibrariesServiceInstaller1.ServicesDependedOn = new string[] {
        "IOLibrariesService"};
            this.LegacyIOLibrariesServiceInstaller1.StartType = ServiceStartMode.Automatic;

            // 
            // LegacyBackwardsCompatServicesInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
        this.LegacyIOLibrariesServiceProcessInstaller,
        this.LegacyIOLibrariesServiceInstaller1});
        }
        #endregion
    }
}
