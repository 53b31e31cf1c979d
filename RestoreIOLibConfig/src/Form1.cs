using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ServiceProcess;
using System.IO;
using System.Data;


namespace RestoreIOLibConfig
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(104, 0);
			this.Name = "Form1";
			this.Text = "Form1";

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			RegistryKey ioLibrariesKey = Registry.LocalMachine.OpenSubKey ("SOFTWARE\\Agilent\\IO Libraries Suite\\CurrentVersion");
			if(ioLibrariesKey ==  null)
				return;
			string commonEtcPath = Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData);
			string ioInstallRoot = ioLibrariesKey.GetValue("BaseDir").ToString();
			string ioInstallDir = ioInstallRoot + "\\intfcfg";
			string ioInstallEtcDir = commonEtcPath + "\\Keysight\\Keysight IO Libraries\\VXI\\etc";
			ioLibrariesKey.Close();

			string restoreRoot =  Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\tallalorIOInfo";
			string ioRegInfoFile = restoreRoot + "\\ioRegInfo.xml";
			string restoreInstallDir = restoreRoot + "\\intfcfg";
			string restoreInstallEtcDir = restoreRoot + "\\etc";
			
			// Check if we really have data to restore
			if(!Directory.Exists(restoreRoot) || !File.Exists(ioRegInfoFile))
				return;

			string idsServiceName = "Agilent Instrument Discovery Service";
			ServiceController[] services =  ServiceController.GetServices();
			ServiceController idsSvc = null;
			foreach (ServiceController service in services)
			{
				if (service.DisplayName.Equals (idsServiceName, StringComparison.InvariantCulture))
				{
					idsSvc = service;
					// See if we're already stopped, 
					if (service.Status == ServiceControllerStatus.Stopped)
						break;

					// Otherwise stop it
					service.Stop ();
					break; 
				}
			}

			// Get information about the Restore directories
			DirectoryInfo restoreInstallDirInfo = new DirectoryInfo( restoreInstallDir);
			DirectoryInfo restoreInstallEtcDirInfo = new DirectoryInfo( restoreInstallEtcDir);

			// Get all of the files in the restore intfcfg
			// This is a flat directory, so we don't need to deal with subdirectories
			FileInfo[] intfcfgFiles = restoreInstallDirInfo.GetFiles();

			// get all immediate subdirectories in the restore etc
			DirectoryInfo[] etcSubDirs = restoreInstallEtcDirInfo.GetDirectories();

			// Move the intfcfg files to our IO location and overwrite any exisiting files
			foreach(FileInfo fileTemp in intfcfgFiles)
			{
				string fileNameSource = restoreInstallDir +"\\" + fileTemp.Name;
				string fileNameDest = ioInstallDir +"\\" + fileTemp.Name;

				// Note:  Copy, instead of Move, to avoid dangling references in the registry that have matching entries in ioRegInfo.xml
				File.Copy (fileNameSource, fileNameDest, true);
			}

			// Move the etc subdirectories to our IO location
			// Note, we don't overwrite anything, since we don't expect existing conflicts
			foreach(DirectoryInfo dirTemp in etcSubDirs)
			{
				string dirNameSource = restoreInstallEtcDir +"\\" + dirTemp.Name;
				string dirNameDest = ioInstallEtcDir +"\\" + dirTemp.Name;
				// Prevent overwrite, just in case
				if (!Directory.Exists(dirNameDest))
					Directory.Move(dirNameSource, dirNameDest);
			}

			// Load data from ioRegInfo.xml
			DataSet data1 = new DataSet("IORegInfo");
			data1.ReadXml (ioRegInfoFile, XmlReadMode.ReadSchema);

			DataTable table1 = data1.Tables ["IORegEntries"];
			DataTable table2 = data1.Tables["RegValueNames"];
			bool restoreComplete = true;

			// Go thru all the RegEntries items to make sure we have all the right subkeys created
			foreach (DataRow rowTemp in table1.Rows) 
			{
				string regEntry = rowTemp["RegEntries"].ToString();
				try 
				{
					RegistryKey rKey = Registry.LocalMachine.CreateSubKey(regEntry);
					if (null != rKey)
						rKey.Close();
				}
				catch (Exception)
				{
					restoreComplete = false;
				}
			}
			
			// Go thru all the RegValueNames items to assign values
			foreach (DataRow rowTemp in table2.Rows) 
			{
				// Values we need to create
				string subKeyString = rowTemp["SubKeyName"].ToString();
				string valueNameString = rowTemp["ValueName"].ToString();
				string valueString = rowTemp["Value"].ToString();

				// Try to create the registry key and assign values
				try	{
				RegistryKey rKey = Registry.LocalMachine.OpenSubKey(subKeyString, true);
				if (null != rKey)
				{					
					rKey.SetValue (valueNameString, valueString );
					rKey.Close (); 
				}	
				}
				catch (Exception)
				{
					restoreComplete = false;
				}
			}

			// Remove the restore files and directories before we restart the discovery
			if (restoreComplete)
				Directory.Delete(restoreRoot, true);

			// If a discovery service is running, restart it
			if (null != idsSvc)
			{
				// Restart ids service asynchronously
				idsSvc.Refresh();
				int msecWait = 5000, totalWait = 0;
				while ((totalWait < msecWait) && (idsSvc.Status != ServiceControllerStatus.Stopped))
				{
					// Let the service stop
					System.Threading.Thread.Sleep(200);		// 200 ms
					totalWait += 200;
					idsSvc.Refresh();
				}
				// Skip starting but don't throw an exception if it can't start.  IDS naturally start (with delay) if present in the registry
				try {
				idsSvc.Start();
				}
				catch (Exception ) {}
			}

		}

	}
}
