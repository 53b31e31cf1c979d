/*
 * Gates start-up on the active PXI resource manager: it reads the resource manager name from
 * configuration.ini under the common application data folder and ends the process unless that name
 * mentions Agilent or Keysight. Only after that check passes does it run the normal WPF start-up
 * and hand over to the Prism bootstrapper, which builds and shows the main window.
 */
namespace Dorbelio.GartaLin.Connectivity
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Forms;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Raises the <see cref="E:System.Windows.Application.Startup"/> event.
        /// </summary>
        /// <param name="e">A <see cref="T:System.Windows.StartupEventArgs"/> that contains the event data.</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Any exception while reading the ini file ends the process with exit code 1 before
            // any window exists.
            try
            {
                string file_name = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PXISA\\configuration.ini");

                if (File.Exists(file_name))
                {
                    ConnectionExpert.Native.IniFileProcessor ini_file_processor = new ConnectionExpert.Native.IniFileProcessor(file_name);

                    if (ini_file_processor != null)
                    {
                        string resource_manager_name = ini_file_processor.IniReadValue("ResourceManager", "Name");

                        // The match ignores case because both checks run on the lower-cased name;
                        // an empty name or a name such as "Other Manager" fails, while "Keysight
                        // PXI" passes.
                        if ((resource_manager_name.Length == 0) || ((resource_manager_name.ToLower().IndexOf("agilent") == -1) && (resource_manager_name.ToLower().IndexOf("keysight") == -1)))
                        {
                            System.Windows.Forms.MessageBox.Show("Keysight PXI Resource Manager is not the active PXI resource manager. \n\nPXI-1 chassis can only be added by the active PXI resource manager", "Add PXI Chassis", MessageBoxButtons.OK);
                            // Environment.Exit ends the process at once, so neither base.OnStartup
                            // nor the bootstrapper runs.
                            Environment.Exit(0);
                        }
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Active PXI resource manager is unknown (configuration.ini file is not found). \n\nPXI-1 chassis can only be added by the active PXI resource manager", "Add PXI Chassis", MessageBoxButtons.OK);
                    Environment.Exit(0);
                    return;
                }
            }
            catch
            {
                Environment.Exit(1);
            }

            // The check above runs before base.OnStartup, so Startup event handlers run only once
            // the resource manager has been accepted.
            base.OnStartup(e);

            var bootstrapper = new Bootstrapper();

            bootstrapper.Run();
        }
    }
}
