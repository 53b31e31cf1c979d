/*
 * Runs as a Windows service that passes control to the I/O service through IoServiceController. On
 * start it asks the controller whether legacy services are enabled. Only if they are does it start
 * the I/O service, then the discovery service through a short-lived DorbelioSetupClient. Stop always
 * sends the Stop command, and custom commands are passed on only when they match a Command member.
 */
using System.ServiceProcess;
using System.ComponentModel;
using ConnectionExpert.Native;
using Connectivity.DorbelioSetupComponent;

namespace LegacyIOLibrariesService
{
    /// <summary>
    /// Provides a service to windows
    /// that backwards compatible legacy libraries can bind to.
    /// </summary>
    public class LegacyIOLibrariesService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public LegacyIOLibrariesService()
        {
            // Sets ServiceName to the name the installer registers and creates the container that
            // Dispose releases.
            InitializeComponent();
        }

        /// <summary>
        /// Called when the service starts
        /// </summary>
        /// <param name="args">Command line arguments</param>
        protected override void OnStart(string[] args)
        {
            // When this check returns false, OnStart still returns normally, so the service
            // reports running while starting nothing.
            if (IoServiceController.CustomCommand(IoServiceController.Command.LegacyServicesIsEnabled))
            {
                // Start the IO service.
                IoServiceController.CustomCommand(IoServiceController.Command.Start);

                // The client is disposed as soon as the start request returns, so it is held only
                // for this one call.
                using (var dorbelioSetup = new DorbelioSetupClient())
                {
                    dorbelioSetup.DiscoveryServiceControl(DorbelioControlAction.Start);
                }
            }
        }

        /// <summary>
        /// Stop this service
        /// </summary>
        protected override void OnStop()
        {
            // This is sent whether or not OnStart found legacy services enabled.
            IoServiceController.CustomCommand(IoServiceController.Command.Stop);
        }

        /// <summary>
        /// Custom commands from service controllers.
        /// </summary>
        /// <param name="command">Command requested</param>
        protected override void OnCustomCommand(int command)
        {
            // Any exception from the check or from the passed-on command is swallowed, so the
            // sender gets no error.
            try
            {
                // Only integers that match a named Command member are cast and passed on; an
                // integer with no matching member is dropped silently.
                if (System.Enum.IsDefined(typeof(IoServiceController.Command), command))
                {
                    IoServiceController.CustomCommand(
                        (IoServiceController.Command)command);
                }
            }
            catch (System.Exception)
            {
                // ignore exceptions
            }
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "AgilentIOLibrariesService";
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">
        /// True to release both managed and unmanaged resources;
        /// false to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

    }
}
