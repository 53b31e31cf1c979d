/*
 * Builds the list of installed IVI instrument drivers on this machine by reading the IVI
 * configuration store through COM interop, using root folders taken from the registry.
 * DiscoverInstalledDrivers first resolves the standard driver Bin folders and the IVI.NET root
 * folders. It then walks each software module that lists supported instrument models and adds one
 * RawDriverModel per model number and per bitness found. IVI.NET modules are confirmed by finding
 * their assembly under the Framework32 or Framework64 folder, while IVI-COM and IVI-C modules get
 * a file version from ModulePath32 and ModulePath64. Results accumulate in one shared list, which
 * Clear empties and NeedToDiscover tracks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using ConnectionExpert.DataContracts;
using IviConfig = Ivi.ConfigServer.Interop.IviConfigStore;
using IviModule = Ivi.ConfigServer.Interop.IIviSoftwareModule2;
using Microsoft.Win32;

namespace ConnectionExpert.Server.Components.IviDriver
{
    public class InstalledIviDrivers : IInstalledIviDrivers<RawDriverModel>
    {
        private const string IviNetDriverTypeName = "IVI.NET";
        /// <summary>
        /// Copy of one published API entry of a module, used only to decide whether the module is
        /// IVI.NET and to build the combined type string.
        /// </summary>
        private class DriverApi
        {
            public string Name { set; get; }
            public string Type { set; get; }
            public int MajorVersion { set; get; }
            public int MinorVersion { set; get; }
        }

        /*
         * The module name will be in the form of
         *  <namespace-name><space>v<major-version>.<minor-version>.<release-version>
         * where release-version is optional
         * 
         * For example:
         *  Ivi.Driver v1.5
         *  Ivi.Driver v1.5.7
         */
        private class IviNetDriverName
        {
            /// <summary>
            /// First space-separated part of the module name, such as Ivi.Driver; it is also the
            /// file-name prefix searched for on disk.
            /// </summary>
            public string Namespace { set; get; }
            public string Version { set; get; }
            /// <summary>
            /// Third space-separated part, such as Fx35. It is null when the name has fewer than
            /// three parts, and such a module is skipped.
            /// </summary>
            public string Framework { set; get; }
        }

        /// <summary>
        /// Subfolder names appended to the 32-bit and 64-bit IVI.NET roots when searching for
        /// assemblies.
        /// </summary>
        private const string Framework32 = "Framework32";
        private const string Framework64 = "Framework64";
        // IVI driver types
        private const string IviCom = "IVI-COM";
        private const string IviC = "IVI-C";
        /// <summary>
        /// Compared against each published API type with case ignored.
        /// </summary>
        private const string IviNet = IviNetDriverTypeName;


        // Framework folder mapping
        //  Key is the driver framework name (the suffix of the .dll file); the value is the actual
        //  framework folder name on the file system
        static IDictionary<string, string> FrameworkMapping;

        /// <summary>
        /// Keys compare ignoring case, so fx45 and FX45 both map to v4.5. Any framework suffix not
        /// listed here leaves that IVI.NET module undetected.
        /// </summary>
        static InstalledIviDrivers()
        {
            FrameworkMapping = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            FrameworkMapping["Fx20"] = "v2.0";
            FrameworkMapping["Fx30"] = "v3.0";
            FrameworkMapping["Fx35"] = "v3.5";
            FrameworkMapping["Fx40"] = "v4.0";
            FrameworkMapping["Fx45"] = "v4.5";
            FrameworkMapping["Fx46"] = "v4.6";
        }

        /// <summary>
        /// Subkeys opened under HKEY_LOCAL_MACHINE; the Wow6432Node path is where the 32-bit
        /// registration is read from.
        /// </summary>
        private readonly string iviRegistryPath64 = @"SOFTWARE\IVI";
        private readonly string iviRegistryPath32 = @"SOFTWARE\Wow6432Node\IVI";
        private readonly string iviStandardRootDir = "IviStandardRootDir";
        private readonly string iviNetStandardRootDir = "IviNetStandardRootDir";
        /// <summary>
        /// Appended to the standard root value to form each search folder, giving &lt;root&gt;\Bin.
        /// </summary>
        private readonly string iviDriverBinDir = "Bin";

        /// <summary>
        /// Roots for IVI.NET drivers, set only when InitPaths reads the registry. While a root is
        /// null or empty, DetectIviNetDrivers adds nothing for that bitness.
        /// </summary>
        private string mIviNetDriverFolder32;
        private string mIviNetDriverFolder64;
        /// <summary>
        /// Search folders for relative module paths. When filled from the registry, the 64-bit root
        /// comes first, then the 32-bit root.
        /// </summary>
        private List<string> mDriverPaths = new List<string>();
        /// <summary>
        /// The single list that DiscoverInstalledDrivers and Drivers return, so callers holding it
        /// see later Clear and rediscovery change it in place.
        /// </summary>
        private List<RawDriverModel> mDrivers = new List<RawDriverModel>();
        private bool mNeedToDiscover = true;

        public InstalledIviDrivers()
        {
            // An empty ConfigStorePath makes discovery read the store from its master location.
            ConfigStorePath = string.Empty;
            mNeedToDiscover = true;
        }

        #region IDriverLoader Implementation

        public List<RawDriverModel> DiscoverInstalledDrivers()
        {
            // InitPaths reads the registry only while StandardDriverPaths is empty. After the
            // first call that finds a path, later discoveries reuse the same paths and the same
            // IVI.NET roots.
            InitPaths();

            Drivers.Clear();

            // With no standard path, meaning neither registry value was found and none was
            // supplied, the store is not read at all and the list stays empty. In that case
            // IVI.NET drivers are not reported either.
            if( StandardDriverPaths.Count > 0 )
                ExtractAllSupportedInstrumentsFromConfigStoreSoftwareModules();

            mNeedToDiscover = false;
            return Drivers;
        }

        public List<RawDriverModel> Drivers
        {
            get { return mDrivers; }
        }

        /// <summary>
        /// Empties the list in place and marks discovery as needed, but leaves StandardDriverPaths
        /// and the IVI.NET roots as they are.
        /// </summary>
        public void Clear()
        {
            mDrivers.Clear();
            mNeedToDiscover = true;
        }

        /// <summary>
        /// True after construction and after Clear. False after every discovery, including one that
        /// found nothing or used up its retries.
        /// </summary>
        public bool NeedToDiscover { get { return mNeedToDiscover; } }

        #endregion

        #region InstalledIviDrivers Configuration

        /*
         * Provides a system configuration store file path. Allows unit testing to utilize a stored
         *  store rather then relying on the accuracy of the d:\windows\system32\ivi-config.xml file.
         */
        public string ConfigStorePath { set; get; }

        /*
         * Provides a list of driver paths. Allows unit testing to utilize a set of drivers rather
         *  then reyling on the accuracy of the system.
         */
        public List<string> StandardDriverPaths
        {
            // Supplying a non-empty list before discovery skips all registry reading. This also
            // leaves the IVI.NET roots unset, so no IVI.NET drivers are found.
            set { mDriverPaths = value; }
            get { return mDriverPaths; }
        }

		#endregion // InstalledIviDrivers Configuration
		
		#region Driver Detection

		private void InitPaths()
        {
            if (StandardDriverPaths.Count == 0)
            {
                var driverStandardPath = GetIviDriverPath(iviRegistryPath64);     // 64bit product registry info (64bit driver)
                if (!string.IsNullOrEmpty(driverStandardPath))
                    mDriverPaths.Add(driverStandardPath);

                driverStandardPath = GetIviDriverPath(iviRegistryPath32);     // 32bit product registry info (32bit driver)
                if (!string.IsNullOrEmpty(driverStandardPath))
                    mDriverPaths.Add(driverStandardPath);

                // Both IVI.NET roots are read whether or not a standard path was found for that
                // registry branch.
                mIviNetDriverFolder32 = GetIviNetDriverFolder(iviRegistryPath32);
                mIviNetDriverFolder64 = GetIviNetDriverFolder(iviRegistryPath64);
            }
        }

        private string GetIviNetDriverFolder(string registryPath)
        {
            var driverStandardPath = string.Empty;
            // OpenSubKey returns null for an absent key, and a missing value falls back to the ""
            // default; both cases give an empty string.
            using (var key = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                try
                {
                    if (key != null)
                        driverStandardPath = key.GetValue(iviNetStandardRootDir, "").ToString();
                }
                catch
                {
                    // If we cannot open the key, then there is nothing to do
                }

                return driverStandardPath;
            }

        }
        /// <summary>
        /// Reading standard driver path from registry.
        /// </summary>
        /// <param name="registryPath">Product registry</param>
        /// <returns>Standard driver path</returns>
        protected virtual string GetIviDriverPath(string registryPath)
        {
            string driverStandardPath = string.Empty;
            using (var key = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                try
                {
                    if (key != null)
                    {
                        driverStandardPath = key.GetValue(iviStandardRootDir, "").ToString();
                        // A root value such as <root> yields <root>\Bin, and an empty value yields
                        // an empty string, which InitPaths does not add. Being virtual, the method
                        // lets a derived class return paths without the registry.
                        if (string.IsNullOrEmpty(driverStandardPath))
                            return string.Empty;
                        else
                            return Path.Combine(driverStandardPath, iviDriverBinDir);
                    }
                }
                catch
                {
                    // If we cannot open the key, then there is nothing to do
                }

                return string.Empty;
            }
        }

        private void ExtractAllSupportedInstrumentsFromConfigStoreSoftwareModules()
        {
            // Allows up to 15 attempts. Each exception sleeps two seconds and decrements count,
            // while success sets count to 0, so a store that keeps failing is tried 15 times with
            // 30 seconds of sleeping in total.
            int count = 15;
            do
            {
                string driverPath = string.Empty;
                string driverVersion = string.Empty;

                try
                {
                    // Each attempt starts from an empty list so that entries from an earlier
                    // failed attempt are not duplicated.
                    Drivers.Clear();
                    IviConfig config = new IviConfig();

                    // The store is read from an explicit ConfigStorePath if set, otherwise from
                    // MasterLocation. With neither, break leaves the retry loop at once with no
                    // drivers.
                    if (!string.IsNullOrWhiteSpace(ConfigStorePath))
                    {
                        config.Deserialize(ConfigStorePath);
                    }
                    else if (!string.IsNullOrWhiteSpace(config.MasterLocation))
                    {
                        config.Deserialize(config.MasterLocation);
                    }
                    else
                    {
                        break;
                    }

                    foreach (IviModule module in config.SoftwareModules)
                    {
                        // Modules without supported models are skipped because every entry is
                        // keyed by a model number.
                        if (string.IsNullOrEmpty(module.SupportedInstrumentModels))
                            continue;

                        // Computed once per module and shared by all entries that module produces.
                        var actualProgId = ActualProgId(module.ProgID);

                        // This query is lazy, so every Any and Select below enumerates the COM
                        // PublishedAPIs collection again.
                        var apis = from x in module.PublishedAPIs.Cast<Ivi.ConfigServer.Interop.IIviPublishedAPI>()
                                   select new DriverApi
                                   {
                                       Name = x.Name,
                                       Type = x.Type,
                                       MajorVersion = x.MajorVersion,
                                       MinorVersion = x.MinorVersion
                                   };

                        /*
                         * Some drivers may have multiple published APIs. One of the API entries may indicate IVI.NET
                         * and other indicate IVI-COM or IVI-C. Regardless of the type definition when an AssemblyQualifiedClassName
                         * is present the driver should be treated as IVI.NET.
                         */
                        bool isIviNet = apis.Any( x => x.Type.Equals( IviNet, StringComparison.InvariantCultureIgnoreCase ) ) || !string.IsNullOrEmpty( module.AssemblyQualifiedClassName );

                        // Each comma-separated model number gets its own entries, and the folder
                        // checks or file-version reads are repeated for each one.
                        foreach (var modelNumber in module.SupportedInstrumentModels.Split(','))
                        {
                            if( isIviNet )
                            {
                                DetectIviNetDrivers(module, modelNumber);
                            }
                            else
                            {
                                // Example: APIs typed IVI-COM, IVI-C and IVI-COM give
                                // "IVI-COM/IVI-C"; Distinct removes exact duplicates only.
                                var apiTypes = String.Join("/", apis.Select(x => x.Type).Distinct());                                
                                if (!string.IsNullOrEmpty(module.ModulePath32))
                                {
                                    // A .dll extension is appended unless one is already present
                                    // in any letter case, so "drv" becomes "drv.dll" and "drv.DLL"
                                    // stays as it is. A module with both paths adds two entries,
                                    // one with Is64Bit false and one with Is64Bit true.
                                    driverPath = ((module.ModulePath32.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase)) ? module.ModulePath32 : module.ModulePath32 + ".dll");
                                    driverVersion = GetDriverVersion(driverPath);
                                    Drivers.Add(new RawDriverModel()
                                    {
                                        ModelNumber = modelNumber,
                                        Version = driverVersion,
                                        Path = driverPath,
                                        Description = module.Description,
                                        ProgId = actualProgId,
                                        Is64Bit = false,
                                        Type = apiTypes
                                    });
                                }

                                if (!string.IsNullOrEmpty(module.ModulePath64))
                                {
                                    driverPath = ((module.ModulePath64.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase)) ? module.ModulePath64 : module.ModulePath64 + ".dll");
                                    driverVersion = GetDriverVersion(driverPath);
                                    Drivers.Add(new RawDriverModel()
                                    {
                                        ModelNumber = modelNumber,
                                        Version = driverVersion,
                                        Path = driverPath,
                                        Description = module.Description,
                                        ProgId = actualProgId,
                                        Is64Bit = true,
                                        Type = apiTypes
                                    });
                                }
                            }
                        }
                    }

                    // KeepAlive only extends the wrapper's lifetime up to the point of this call,
                    // so it has to stay after the loop over SoftwareModules.
                    GC.KeepAlive(config); // CXA_49941 Immensely important!!! Prevents COMException which indicates Class is not Registered when iterating through the SoftwareModules collection.
                    // Setting count to 0 ends the retry loop after this successful pass.
                    count = 0;
                }
                catch
                {
                    System.Threading.Thread.Sleep(2000);
                    count--;
                }


            } while (count > 0);
        }

        /// <summary>
        /// Rooted paths are read directly and give an empty string when the file is missing.
        /// Relative paths are tried under each StandardDriverPaths entry in order, and the first
        /// non-empty version wins; the result is empty when no file matches.
        /// </summary>
        protected string GetDriverVersion(string modulePath)
        {
            string version = string.Empty;

            // If the path is fully qualified then the StandardDriverPaths does not apply
            if( Path.IsPathRooted( modulePath ) )
                return File.Exists( modulePath ) ? GetDriverVersionFromDriver(modulePath) : string.Empty;

            foreach( var path in StandardDriverPaths )
            {
                var driver = Path.Combine( path, modulePath );

                // Must test
                if( File.Exists( driver ) )
                {
                    version = GetDriverVersionFromDriver( driver );
                    if(!string.IsNullOrEmpty(version))
                        return version;
                }
            }

            return string.Empty;
        }

        private string GetDriverVersionFromDriver(string driverPath)
        {
            var fileInfo = FileVersionInfo.GetVersionInfo(driverPath);

            if (fileInfo == null)
                return string.Empty;

            return $@"{fileInfo.FileMajorPart}.{fileInfo.FileMinorPart}.{fileInfo.FileBuildPart}.{fileInfo.FilePrivatePart}";
        }

        private string ActualProgId(string progIdFromConfigStore)
        {
            // The instrument driver writer may have used either the fully qualified ProgId
            //  or just the driver name. Handle both cases
            //
            // For example:
            //      VISA.DCAC
            // Is a Fully Qualified ProgID which can be broken into
            //      VISA    - Namespace
            //      DCAC    - Driver name
            if (progIdFromConfigStore.Contains( '.' ) )
            {
                // Only the second dot-separated segment is kept: "Ns.Drv" gives Drv, and
                // "Ns.Drv.Extra" also gives Drv. A name without a dot is returned unchanged.
                var progIdParts = progIdFromConfigStore.Split('.');
                if (progIdParts.Length > 1)
                    return progIdParts[1];
                else
                    return progIdParts[0];
            }

            return progIdFromConfigStore;
        }

        private void DetectIviNetDrivers(IviModule module, string model)
        {
            /* Nugget Driver Name Examples:
             *  Agilent.DCAccess v2.1 Fx35
             *  Agilent.InfiniiVision v1.12 Fx45
             *  Agilent.OscilloscopeFramework v5.12 Fx35
             */
            string frameworkFolder;
            // Stays null only if parsing throws, in which case this model gets no IVI.NET entry.
            IviNetDriverName moduleName = null;
            try
            {
                moduleName = ParseIviNetDriverName(module.Name);
            }
            catch (Exception)
            {
            }

            // Without a framework suffix there is no folder mapping to search, so nothing is added
            // for this model.
            if (moduleName == null || string.IsNullOrEmpty(moduleName.Framework))
                return;

            // Check if "Framework32" folder should be scanned
            if (!string.IsNullOrEmpty(mIviNetDriverFolder32) && FrameworkMapping.TryGetValue(moduleName.Framework, out frameworkFolder))
            {
                // Example: Fx35 maps to v3.5, so the first subfolder of <root32>\Framework32 whose
                // name starts with v3.5 is searched, including its subdirectories.
                var parentDirInfo = new DirectoryInfo(Path.Combine(mIviNetDriverFolder32, Framework32));
                var frameworkFolderInfo = parentDirInfo.Exists ? parentDirInfo.GetDirectories().FirstOrDefault(x => x.Name.StartsWith(frameworkFolder)) : null;
                if (frameworkFolderInfo != null)
                {
                    // The driver counts as installed only if a file named
                    // <Namespace>.<Framework>.dll exists there, for example Ns.Drv.Fx35.dll,
                    // compared with case ignored. The entry then takes its version from the module
                    // name and carries no Path or ProgId.
                    if (frameworkFolderInfo.GetFiles("*.dll", SearchOption.AllDirectories).Any(x => x.Name.Equals(string.Format("{0}.{1}.dll", moduleName.Namespace, moduleName.Framework), StringComparison.InvariantCultureIgnoreCase)))
                        Drivers.Add(new RawDriverModel()
                            {
                                ModelNumber = model,
                                Description = module.Description,
                                Version = moduleName.Version,
                                Is64Bit = false,
                                Type = IviNetDriverTypeName
                            });
                }
            }

            // Check if "Framework64" folder should be scanned
            if (!string.IsNullOrEmpty(mIviNetDriverFolder64) && FrameworkMapping.TryGetValue(moduleName.Framework, out frameworkFolder))
            {
                // Same check against the 64-bit root and Framework64, producing an entry with
                // Is64Bit true. A driver present in both folders therefore yields two entries.
                var parentDirInfo = new DirectoryInfo(Path.Combine(mIviNetDriverFolder64, Framework64));
                var frameworkFolderInfo = parentDirInfo.Exists ? parentDirInfo.GetDirectories().FirstOrDefault(x => x.Name.StartsWith(frameworkFolder)) : null;
                if (frameworkFolderInfo != null)
                {
                    if (frameworkFolderInfo.GetFiles("*.dll", SearchOption.AllDirectories).Any(x => x.Name.Equals(string.Format("{0}.{1}.dll", moduleName.Namespace, moduleName.Framework), StringComparison.InvariantCultureIgnoreCase)))
                        Drivers.Add(new RawDriverModel()
                             {
                                 ModelNumber = model,
                                 Description = module.Description,
                                 Version = moduleName.Version,
                                 Is64Bit = true,
                                 Type = IviNetDriverTypeName
                             });
                }
            }
        }

        private static IviNetDriverName ParseIviNetDriverName(string value)
        {
            var parsedValue = new IviNetDriverName();
            // A null or empty name returns an object whose properties are all null, which the
            // caller treats as having no framework.
            if (!String.IsNullOrEmpty(value))
            {
                // The name is split on single spaces: "Ns.Drv v2.1 Fx35" gives Namespace Ns.Drv,
                // Version 2.1 and Framework Fx35. Missing parts stay null, and a version without a
                // leading v is kept as it is.
                var iviNetDriverNameParts = value.Split(' ');
                parsedValue.Namespace = iviNetDriverNameParts.ElementAtOrDefault(0);
                var version = iviNetDriverNameParts.ElementAtOrDefault(1);
                if (!string.IsNullOrEmpty(version) && version.StartsWith("v", StringComparison.InvariantCultureIgnoreCase))
                    parsedValue.Version = version.Substring(1);
                else
                    parsedValue.Version = version;

                parsedValue.Framework = iviNetDriverNameParts.ElementAtOrDefault(2);
            }
            return parsedValue;
        }

        #endregion // Driver Detection
    }
}
