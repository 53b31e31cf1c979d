/*
 * Builds full paths to the suite's programs, DLL, help files and manuals, and reads the framework,
 * IVI and tool install folders from HKEY_LOCAL_MACHINE. Most file properties join a leaf name onto
 * a directory through CombinePaths. CombinePaths returns an empty string when either part is null,
 * so a missing install directory gives an empty result rather than an exception. The registry
 * readers turn a missing key or value into an empty string, except CommandExpertPath, which
 * returns null. No state is kept between calls, so every property reads the registry again each
 * time it is used. FormSettingsFilePath is a separate string helper that shapes a settings
 * location from an application path.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Connectivity.CommonOsAbstractions
{
	internal class IoPaths
	{
		/// <summary>
		/// The private constructor stops instances from being created, since every member is
		/// static.
		/// </summary>
		private IoPaths() {}

        public static string ManualsBasePath
        {
            // Uses the 32-bit install directory with a trailing "manuals\" folder, and all the PDF
            // guide properties below combine onto this result.
            get { return CombinePaths(IoRegistry.DorbelioInstallDir32, "manuals\\"); }
        }

        public static string ProgrammingSamplesBasePath
        {
            get { return IoRegistry.ProgramSamplesInstallDir; }
        }

        /// <summary>
        /// Reads the framework folder from the VXIPNP CurrentVersion key in the registry view that
        /// matches the process bitness, and returns an empty string when the key or both value
        /// names are absent.
        /// </summary>
        public static string VxiPnpFrameworkPath
		{
			get
			{
				const string KeyName = @"SOFTWARE\VXIPNP_Alliance\VXIPNP\CurrentVersion";
				string valueName = "FrameworkPath";
				string vxiPath = String.Empty;
				using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(KeyName))
				{
					if (baseKey != null)
					{
						vxiPath = (string)baseKey.GetValue(valueName);
						// A null or zero-length FrameworkPath falls back to the FRAMEWORK_PATH
						// value name, and only a null from that fallback becomes empty, so an
						// empty fallback value is returned as it stands.
						if(null == vxiPath || vxiPath.Length==0) 
						{ 
							// try older reference
							valueName = "FRAMEWORK_PATH";
							vxiPath = (string)baseKey.GetValue(valueName);
							if(null==vxiPath)
							{
								vxiPath = String.Empty;
							}							
						}
					}
				}
				return vxiPath;
			}
		}//end of property

        /// <summary>
        /// Gives the framework folder used by 32-bit components, so a 64-bit process reads it from
        /// the Wow6432Node view and a 32-bit process reads it from its own view.
        /// </summary>
        public static string VxiPnpFrameworkPath32
        {
            get
            {
                string vxiPath = String.Empty;

                // IntPtr.Size is 8 in a 64-bit process, which sees the native 64-bit registry, so
                // the 32-bit key has to be opened through Wow6432Node by name.
                if(IntPtr.Size > 4)
                {
                    const string KeyName = @"SOFTWARE\Wow6432Node\VXIPNP_Alliance\VXIPNP\CurrentVersion";
                    string valueName = "FrameworkPath";
                
                    using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(KeyName))
                    {
                        if (baseKey != null)
                        {
                            vxiPath = (string)baseKey.GetValue(valueName);
                            if(null == vxiPath || vxiPath.Length==0) 
                            { 
                                // try older reference
                                valueName = "FRAMEWORK_PATH";
                                vxiPath = (string)baseKey.GetValue(valueName);
                                if(null==vxiPath)
                                {
                                    vxiPath = String.Empty;
                                }							
                            }
                        }
                    }
                }
                else
                {
                    // A 32-bit process is already redirected to the 32-bit registry view, so the
                    // ordinary property reads the same key.
                    vxiPath = VxiPnpFrameworkPath;
                }
                return vxiPath;
            }
        }//end of property

		/// <summary>
		/// Reads VXIPNPPATH with no fallback value name, and a missing key or value gives an empty
		/// string.
		/// </summary>
		public static string VxiPnpPath
		{
			get
			{
				const string KeyName = @"SOFTWARE\VXIPNP_Alliance\VXIPNP\CurrentVersion";
				const string valueName = "VXIPNPPATH";
				string vxiPath = String.Empty;
				using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(KeyName))
				{
					if (baseKey != null) 
					{
						vxiPath = (string)baseKey.GetValue(valueName);
						if(null==vxiPath)
						{
							vxiPath = String.Empty;
						}							
					}
				}
				return vxiPath;
			}
		}//end of property

		/// <summary>
		/// Reads IviStandardRootDir under SOFTWARE\IVI, and a missing key or value gives an empty
		/// string.
		/// </summary>
		public static string IviPath
		{
			get
			{
				const string KeyName = @"SOFTWARE\IVI";
				const string valueName = "IviStandardRootDir";
				string iviPath = String.Empty;
				using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(KeyName))
				{
					if (baseKey != null) 
					{
						iviPath = (string)baseKey.GetValue(valueName);
						if(null==iviPath)
						{
							iviPath = String.Empty;
						}							
					}
				}
				return iviPath;
			}
		}

        /// <summary>
        /// Returns the InstallDir value, or null when neither registry view has it, and callers
        /// such as CommandExpert rely on that null to tell "not installed" apart from a found path.
        /// </summary>
        public static string CommandExpertPath
        {
            get
            {
                string path = null;

                // first check the native registry view
                {
                    const string KeyName = @"SOFTWARE\Agilent\CommandExpert";
                    const string valueName = "InstallDir";
                    using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(KeyName))
                    {
                        if (baseKey != null)
                        {
                            path = (string)baseKey.GetValue(valueName);
                        }
                    }
                }

                // The Wow6432Node view is tried only when the native view gave null, so an empty
                // string found in the native view is returned without falling back.
                if(path == null)
                {
                    const string KeyName = @"SOFTWARE\Wow6432Node\Agilent\CommandExpert";
                    const string valueName = "InstallDir";
                    using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(KeyName))
                    {
                        if (baseKey != null)
                        {
                            path = (string)baseKey.GetValue(valueName);
                        }
                    }
                }
                
                return path;
            }
        }

        /***********************************************
         * Methods
         ***********************************************/

        private static String CombinePaths(String trunk, String leaf)
		{
			// Only null is guarded, so an empty trunk still goes to Path.Combine, which then
			// returns the leaf on its own.
			if (trunk == null ||leaf == null) 
			{ 
				return String.Empty; 
			}
			return Path.Combine(trunk,leaf);
		}

        /***********************************************
         * External Applications
         ***********************************************/

        public static String WindowsSystem
        {
            get { return Environment.SystemDirectory; }
        }

        public static String WindowsExplorer
        {
            // The path is not normalised: it climbs one level up from the system directory to
            // reach explorer.exe in the Windows folder.
            get { return Environment.SystemDirectory +@"\..\explorer.exe"; }
        }

        /// <summary>
        /// These tool paths all sit under the install directory, with some of them in its bin
        /// subfolder.
        /// </summary>
        public static String IoControl
		{
            get { return CombinePaths(IoRegistry.DorbelioInstallDir,"bin\\iprocsvr.exe"); }
		}

        public static String RemoteIoServer
		{
            get { return CombinePaths(IoRegistry.DorbelioInstallDir, "bin\\siclland.exe"); }
		}

        public static String ResourceManagerEdit
        {
            get { return CombinePaths(IoRegistry.DorbelioInstallDir,"bin\\rmedit.exe"); }
        }

        public static String VisaAssistant
		{
			get {return CombinePaths(VxiPnpFrameworkPath,"ktvisa\\va.exe"); }
		}

        /// <summary>
        /// Uses the 32-bit framework folder, while ViFind64 and VisaAssistant use the framework
        /// folder that matches the process bitness.
        /// </summary>
        public static String ViFind32
        {
            get { return CombinePaths(VxiPnpFrameworkPath32,"ktvisa\\viFind32.exe"); }
        }

        public static String ViFind64
		{
            get { return CombinePaths(VxiPnpFrameworkPath, "ktvisa\\viFind64.exe"); }
        }

        public static String InteractiveIo
        {
            get { return CombinePaths(IoRegistry.DorbelioInstallDir,"InteractiveIO.exe"); }
        }

        public static String InteractiveLxi
        {
            get { return CombinePaths(IoRegistry.DorbelioInstallDir,"InteractiveLXI.exe"); }
        }

        /// <summary>
        /// Gets the path to the IOMonitor.exe application.  Returns an empty string if the install directory is not known.
        /// </summary>
        public static String IOMonitor
        {
            get { return CombinePaths(IoRegistry.DorbelioInstallDir,"IOMonitor.exe"); }
        }

        public static String IODataServer64
        {
            // Both this server and the trigger configuration server are located under the 64-bit
            // install directory.
            get { return CombinePaths(IoRegistry.DorbelioInstallDir64, "IODataServer.exe"); }
        }

        public static string PxiTriggerConfigServer
        {
            get { return CombinePaths(IoRegistry.DorbelioInstallDir64, "PXIStaticTrigConfigServer.exe"); }
        }

        public static String CommandExpert
        {
            get
            {
                // CommandExpertPath returns null rather than an empty string when nothing is
                // found, so the null is checked here and passed on to the caller instead of being
                // turned into an empty path.
                string commandExpertDirPath = CommandExpertPath;

                if (commandExpertDirPath == null)
                {
                    return null; //return null if command expert path not found
                }                
                                
                return CombinePaths(commandExpertDirPath, "CommandExpert.exe");
            }
        }


        /***********************************************
         * DLLs
         ***********************************************/

        public static string TraceHelperDll
        {
            get { return CombinePaths(IoRegistry.DorbelioInstallDir, "bin\\ioTraceHelper.dll"); }
        }

        /***********************************************
         * Help Files
         ***********************************************/

        public static String AceHelpFile
        {
            get { return CombinePaths(IoRegistry.DorbelioInstallDir,"Dorbelio.chm"); }
        }

        public static String Agt488HelpFile
        {
            get { return CombinePaths(IoRegistry.DorbelioInstallDir,"Keysight488.chm"); }
        }

        public static String Agilent82350Guide
        {
            get { return CombinePaths(ManualsBasePath,"82350.pdf"); }
        }

        public static String Agilent82351Guide
        {
            get { return CombinePaths(ManualsBasePath,"82351.pdf"); }
        }

        public static String Agilent82357Guide
        {
            get { return CombinePaths(ManualsBasePath,"82357.pdf"); }
        }

        public static String AgilentE5810Guide
        {
            get { return CombinePaths(ManualsBasePath,"e5810.pdf"); }
        }

        public static String ConnectivityHelpFile
        {
            get { return CombinePaths(IoRegistry.DorbelioInstallDir,"ConnectivityGuideOnline.chm"); }
        }

        public static String GettingStartedGuide
        {
            get { return CombinePaths(ManualsBasePath,"IO Libraries Quick Start Guide.pdf"); }
        }

		public static String LXIEventTimingHelpFile
		{
            get {return CombinePaths(IoRegistry.DorbelioInstallDir,"LxiEventAndTimingHelp.chm"); }
		}

		public static String IoLibrariesReadme
		{
            get {return CombinePaths(IoRegistry.DorbelioInstallDir,"readme.htm"); }
		}

		public static String SiclHelpFile
		{
            get {return CombinePaths(IoRegistry.DorbelioInstallDir,"sicl.chm"); }
		}

		public static String VisaComHelpFile
		{
            get {return CombinePaths(IoRegistry.DorbelioInstallDir,"visacom.chm"); }
		}

		public static String VisaHelpFile
		{
            get {return CombinePaths(IoRegistry.DorbelioInstallDir,"visa.chm"); }
		}

		public static String InteractiveIOHelpFile
		{
			get {return CombinePaths(IoRegistry.DorbelioInstallDir,"InteractiveIO.chm");}
		}

		public static String InteractiveLXIHelpFile
		{
            get {return CombinePaths(IoRegistry.DorbelioInstallDir,"InteractiveLXI.chm");}
		}

		public static String IOMonitorHelpFile
		{
            get {return CombinePaths(IoRegistry.DorbelioInstallDir,"IOMonitor.chm");}
		}

		public static String LXICAPIHelpFile
		{
            get {return CombinePaths(IoRegistry.DorbelioInstallDir,"LXI_C_APIs.chm");}
		}

		public static String LXIManagerHelpFile
		{
			get {return CombinePaths(IoRegistry.DorbelioInstallDir,"LxiManagement.chm");}
		}

		/// <summary>
		/// Gets the path to the help file used for troubleshooting.
		/// </summary>
		public static String TroubleshootingHelpFile
		{
			get {return AceHelpFile;}
		}

		public static String ModularDriverWizardHelpFile
		{
            get { return CombinePaths(IoRegistry.DorbelioInstallDir, "ModularDriverWizard.chm"); }
		}

		/// <summary>
		/// These website properties return fixed strings and do not read the registry.
		/// </summary>
		public static String IoLibrariesSuiteWebsite
		{
			get { return "http://www.agilent.example/find/iosuite"; }
		}

		public static String IoLibrariesSupportWebsite
		{
			get { return "http://www.agilent.example/find/assist"; }
		}

		public static String InstrumentDriversWebsite
		{
			get { return "http://www.agilent.example/find/inst_drivers"; }
		}

		public static String AgilentHomePageWebsite
		{
			get { return "http://www.agilent.example"; }
		}

        /// <summary>
        /// Turns an application path into a settings folder, or into a file inside that folder when
        /// fileName is given. The last path segment is reduced to its first two dot-separated
        /// parts.
        /// </summary>
        public static String FormSettingsFilePath(String appPath, String fileName)
        {            
            // separate path because the componentModel cannot handle Path chars (back slash)
            String path = appPath;
            // A path with no separator produces one part, so the path is left untouched.
            String[] parts = appPath.Split(System.IO.Path.DirectorySeparatorChar);

            if (parts.Length > 1)
            {
                String lastPart = string.Empty;
                // For "C:\App\Tool.exe.config" the parts are "Tool", "exe" and "config", so the
                // last segment becomes "Tool.exe" and the path becomes "C:\App\Tool.exe".
                String[] lastParts = parts[parts.Length - 1].Split('.');

                if (lastParts.Length > 2)
                {
                    lastPart = string.Format("{0}.{1}", lastParts[0], lastParts[1]);
                }
                
                // When the last segment has two or fewer dot parts, for example "Tool.exe",
                // lastPart stays empty, so "C:\App\Tool.exe" becomes "C:\App\" with a trailing
                // separator.
                parts[parts.Length - 1] = lastPart;

                StringBuilder sb = new StringBuilder();
                sb.Append(parts[0]);

                for (int i = 1; i < parts.Length; i++)
                {
                    sb.Append(Path.DirectorySeparatorChar);
                    sb.Append(parts[i]);
                }

                path = sb.ToString();
            }            

            String settingsPath = String.Empty;
            
            // A null or empty fileName returns the folder path itself. Otherwise Path.Combine adds
            // the file name to that folder.
            if (fileName == null||fileName.Length==0)
            {
                // directory path        
                settingsPath = path;
                
            }
            else
            {
                // File path
                settingsPath = Path.Combine(path, fileName);
            }

            return settingsPath;
        }
	}
}
