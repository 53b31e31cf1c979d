/*
 * Builds the locations of installed tools, help files, manuals and support web addresses. Most
 * paths join a fixed relative name to one of two bases: the BaseDir value read through IoRegistry
 * and cached, or the FrameworkPath value under a fixed HKEY_LOCAL_MACHINE key, read on every call.
 * None of the getters checks that the target exists. The class has only static members and a
 * private constructor.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Agilent.GartaLin.Connectivity
{
	/// <summary>
	/// Provides a single interface to various paths used in IO Libraries Suite.
	/// </summary>
	public class IoPaths
	{
		/// <summary>
		/// Empty means not yet read. The getter caches only a non-empty registry value, so an empty
		/// BaseDir is read again on every access.
		/// </summary>
		static string s_ioLibrariesBasePath = string.Empty;

		private IoPaths()
		{
		}

		static public string IoLibrariesBasePath
		{
			get
			{
				if (s_ioLibrariesBasePath == string.Empty)
				{
					using (IoRegistry reg = new IoRegistry())
					{
						s_ioLibrariesBasePath = reg.GetValue("BaseDir", string.Empty);
					}
				}
				return s_ioLibrariesBasePath;
			}
		}

		static public string ManualsBasePath
		{
			// With an empty base this gives the relative "manuals\", so every manual path then
			// resolves against the current directory.
			get { return Path.Combine(IoLibrariesBasePath, @"manuals\"); }
		}

		static public string ProgrammingSamplesBasePath
		{
			get { return Path.Combine(IoLibrariesBasePath, @"ProgrammingSamples"); }
		}

		static public string VxiPnpFrameworkPath
		{
			get 
			{
				// Read again on each call, unlike the base path. OpenSubKey returns null when
				// the key is absent, and an empty path is returned then.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VXIPNP_Alliance\VXIPNP\CurrentVersion"))
				{
					if (key == null)
						return string.Empty;
					return (string)key.GetValue("FrameworkPath");
				}
			}
		}

		static public string WindowsSystem
		{
			get { return System.Environment.SystemDirectory; }
		}

		static public string WindowsExplorer
		{
			// The path is not normalized: the ".." segment steps from the system directory up to
			// its parent, where explorer.exe is expected.
			get { return System.Environment.SystemDirectory + @"\..\explorer.exe"; }
		}

		static public string IoControl
		{
			get { return Path.Combine(IoLibrariesBasePath, @"bin\iprocsvr.exe"); }
		}

		static public string RemoteIoServer
		{
			get { return Path.Combine(IoLibrariesBasePath, @"bin\siclland.exe"); }
		}

		static public string VisaAssistant
		{
			// Built on VxiPnpFrameworkPath, so this also reads the registry on each call.
			get { return Path.Combine(VxiPnpFrameworkPath, @"agvisa\va.exe"); }
		}

		static public string ViFind32
		{
			get { return Path.Combine(VxiPnpFrameworkPath, @"agvisa\viFind32.exe"); }
		}

		static public string InteractiveIo
		{
			get { return Path.Combine(IoLibrariesBasePath, @"Agilent.GartaLin.InstrumentIO.InteractiveIO.dll"); }
		}
		static public string AceHelpFile
		{
			get { return Path.Combine(IoLibrariesBasePath, @"Ace.chm"); }
		}
		static public string Agt488HelpFile
		{
			get { return Path.Combine(IoLibrariesBasePath, @"agt488.chm"); }
		}

		static public string Agilent82350Guide
		{
			// ManualsBasePath already ends with a separator, and Path.Combine does not add a
			// second one.
			get { return Path.Combine(ManualsBasePath, "82350.pdf"); }
		}

		static public string Agilent82357Guide
		{
			get { return Path.Combine(ManualsBasePath, "82357.pdf"); }
		}

		static public string AgilentE5810Guide
		{
			get { return Path.Combine(ManualsBasePath, "e5810.pdf"); }
		}

		static public string AgilentE5805Guide
		{
			get { return Path.Combine(ManualsBasePath, "E5805AFinalVersion.pdf"); }
		}

		static public string AgilentE5813Guide
		{
			get { return Path.Combine(ManualsBasePath, "E5813FinalVersion.pdf"); }
		}
		static public string ConnectivityGuide
		{
			get { return Path.Combine(ManualsBasePath, "connectivity_guide.pdf"); }
		}
		static public string GettingStartedGuide
		{
			get { return Path.Combine(ManualsBasePath, "getstart.pdf"); }
		}
		static public string IoLibrariesReadme
		{
			get { return Path.Combine(IoLibrariesBasePath, "readme.htm"); }
		}
		static public string SiclGuide
		{
			get { return Path.Combine(ManualsBasePath, "sicl.pdf"); }
		}

		static public string SiclHelpFile
		{
			get { return Path.Combine(IoLibrariesBasePath, "sicl.chm"); }
		}
		static public string VisaComHelpFile
		{
			get { return Path.Combine(IoLibrariesBasePath, "visacom.chm"); }
		}
		static public string VisaGuide
		{
			get { return Path.Combine(ManualsBasePath, "visa.pdf"); }
		}

		static public string VisaHelpFile
		{
			get { return Path.Combine(IoLibrariesBasePath, "visa.chm"); }
		}

		static public string	IoLibrariesSuiteWebsite
		{
			// Returned without a URI scheme, so callers that need one must add it.
			get { return @"www.instruments.example/find/iosuite"; }
		}
		static public string	IoLibrariesSupportWebsite
		{
			get { return @"www.instruments.example/find/assist"; }
		}
		static public string InstrumentDriversWebsite
		{
			get { return @"www.instruments.example/find/inst_drivers"; }
		}
		static public string AgilentDeveloperNetworkWebsite
		{
			get { return @"www.instruments.example/find/adn"; }
		}
		static public string AgilentHomePageWebsite
		{
			get { return @"www.instruments.example"; }
		}
	}
}
