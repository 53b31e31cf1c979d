/*
 * Lists SFP installations recorded in the registry under a vendor subkey of both IVI registry
 * roots. Discovery scans the 32-bit path and then the 64-bit path into one shared list. For each
 * driver subkey it opens CurrentVersion\SFP and turns every executable subkey there into a
 * RawSfpModel with description, install folder, version and a ProgId derived from the driver key
 * name. Registry reads go through ReadOnlyRegistryAccessor, whose virtual methods, like the
 * virtual GetSfp32 and GetSfp64, let a subclass stand in for the registry. GetSfpInfosForProgId
 * filters the latest results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;
using Microsoft.Win32;

namespace ConnectionExpert.Server.Components.IviDriver
{
    public class InstalledSfpDrivers : IInstalledIviDrivers<RawSfpModel>
    {
        private ILogger mLogger;
        /// <summary>
        /// True until the first discovery and again after Clear.
        /// </summary>
        private bool mNeedToDiscover = true;
        private readonly string iviRegistryPath64 = @"SOFTWARE\IVI";
        private readonly string iviRegistryPath32 = @"SOFTWARE\Wow6432Node\IVI";
        private List<RawSfpModel> mDrivers = new List<RawSfpModel>();

        public InstalledSfpDrivers(ILoggerFactory loggerFactory)
        {
            mLogger = loggerFactory.CreateLogger<InstalledSfpDrivers>();
        }

        /// <summary>
        /// Provides read-only access to registry keys
        /// </summary>
        private ReadOnlyRegistryAccessor RegAccessor { set; get; }

        public class ReadOnlyRegistryAccessor
        {
            public ReadOnlyRegistryAccessor()
            { }

            public virtual RegistryKey OpenSubKey(RegistryKey key, string subKeyName)
            {
                return key.OpenSubKey(subKeyName);
            }

            public virtual string[] GetSubKeyNames(RegistryKey key)
            {
                return key.GetSubKeyNames();
            }

            public virtual string GetValue(RegistryKey key, string name, string defaultValue)
            {
                // A missing value gives defaultValue; ToString turns values of other kinds into
                // text.
                return key.GetValue(name, defaultValue).ToString();
            }

            // Keysight 1.0 firmware SFP versions have a numeric version value (string binary)
            public virtual bool GetValue(RegistryKey key, string name, bool defaultValue)
            {
                // String values go through bool.TryParse, so "True" or "false" in any letter case
                // parse and anything else keeps the default. Binary values are byte-reversed on
                // little-endian machines before ToInt32, so the first four stored bytes are read
                // most-significant first, and any non-zero result is true. Other kinds, or any
                // exception such as a missing value or fewer than four bytes, give the default.
                var valueAsBool = defaultValue;
                var value = key.GetValue(name, defaultValue.ToString());
                try
                {
                    // GetValueKind throws when the value does not exist, which the catch turns
                    // into the default.
                    var kind = key.GetValueKind(name);
                    switch( kind )
                    {
                        case RegistryValueKind.String:
                            var temp = defaultValue;
                            if( bool.TryParse( (string)value, out temp ) )
                                valueAsBool = temp;
                            break;
                        case RegistryValueKind.Binary:
                            var bytes = (byte[]) value;
                            if( BitConverter.IsLittleEndian )
                                Array.Reverse( bytes );
                            if(BitConverter.ToInt32( bytes, 0 ) == 0 )
                                valueAsBool = false;
                            else
                                valueAsBool = true;
                            break;
                        default:
                            valueAsBool = defaultValue;
                            break;
                    }
                }
                catch
                {
                    valueAsBool = defaultValue; 
                }
                
                return valueAsBool;
            }
        }

        #region IDriverLoader Implementation

        public List<RawSfpModel> DiscoverInstalledDrivers()
        {
            // The list is cleared and refilled in place, and the same instance is returned, so
            // lists obtained from earlier calls change as well.
            mDrivers.Clear();

            // 32-bit entries come first, then 64-bit ones, and a driver registered under both
            // roots appears twice.
            GetSfp32(mDrivers);
            GetSfp64(mDrivers);

            mNeedToDiscover = false;
            return mDrivers;
        }

        public List<RawSfpModel> Drivers
        {
            get { return mDrivers; }
        }

        public void Clear()
        {
            mDrivers.Clear();
            mNeedToDiscover = true;
        }

        public bool NeedToDiscover
        {
            get { return mNeedToDiscover; }
        }

        public IEnumerable<RawSfpModel> GetSfpInfosForProgId(string progId)
        {
            // Matches ProgId exactly and with case respected; ToList gives a separate list, so
            // later discovery does not alter the result.
            return Drivers.Where(sfpInfo => sfpInfo.ProgId == progId).ToList();
        }
        #endregion

        #region Driver Detection 

        protected virtual void GetSfp64(List<RawSfpModel> sfps)
        {
            ExtractSfpList(iviRegistryPath64, sfps);
        }

        protected virtual void GetSfp32(List<RawSfpModel> sfps)
        {
            ExtractSfpList(iviRegistryPath32, sfps);
        }

        private void ExtractSfpList(string iviRegistryPath, List<RawSfpModel> sfps)
        {
            if( RegAccessor == null )
                RegAccessor = new ReadOnlyRegistryAccessor();

            // The vendor key sits directly under the given IVI root, and each driver's data lies
            // beneath it at <driver>\CurrentVersion\SFP\<executable>.
            var agilentRegistry = $@"{iviRegistryPath}\Agilent";
            try
            {
                using (RegistryKey agilentKey = RegAccessor.OpenSubKey(Registry.LocalMachine, agilentRegistry))
                {
                    // An absent vendor key means nothing is registered under this root.
                    if (agilentKey == null)
                        return;

                    foreach (string driverName in RegAccessor.GetSubKeyNames(agilentKey))
                    {
                        // Each driver have three roots for driver info
                        // CurrentVersion, LatestVersion, PreviousVersion
                        // No version is guaranteed to exist because the folder path may be incorrect
                        // CurrentVersion is the VERY important value
                        // We're gonna use CurrentVersion to show driver
                        // Last install driver is gonna be in CurrentVersion
                        // LatestVersion : never use it to show install driver

                        var sfpRegistry = string.Format(@"{0}\CurrentVersion\SFP", driverName);

                        // A driver without a CurrentVersion\SFP subkey adds nothing.
                        using (RegistryKey sfpKey = RegAccessor.OpenSubKey(agilentKey, sfpRegistry))
                        {
                            if (sfpKey == null)
                                continue;

                            foreach (string executableName in RegAccessor.GetSubKeyNames(sfpKey))
                            {
                                // This using covers only the following if statement, so each
                                // executable's key is disposed right after its entry is built.
                                using (RegistryKey sfpVersionKey = RegAccessor.OpenSubKey(sfpKey, executableName))
                                if (sfpVersionKey != null)
                                {
                                    var modelSizes = new RawSfpModel();
                                    modelSizes.Description = RegAccessor.GetValue(sfpVersionKey, "Description", "");
                                    // The ProgId comes from the driver key name, not from a
                                    // registry value; for example, Ns.Drv gives Drv.
                                    modelSizes.ProgId = ActualProgId(driverName);
                                    modelSizes.Path = RegAccessor.GetValue(sfpVersionKey, "InstallDir", "");
                                    modelSizes.Version = RegAccessor.GetValue(sfpVersionKey, "Version", "");
                                    modelSizes.ExecutableName = executableName;
                                    sfps.Add(modelSizes);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the scan of this root only. Entries added before it remain in
                // the list, and the other root is still scanned.
                ex.Handle(mLogger, "");
            }
        }

        private string ActualProgId(string progIdFromRegistry)
        {
            // The instrument driver writer may have used either the fully qualified ProgId
            //  or just the driver name. Handle both cases
            //
            // For example:
            //      VISA.DCPower
            // Is a Fully Qualified ProgID which can be broken into
            //      VISA    - Namespace
            //      DCPower - Driver name
            if (progIdFromRegistry.Contains('.'))
            {
                // Keeps only the second dot-separated segment, so "Ns.Drv.Extra" gives Drv; a name
                // without a dot is returned unchanged.
                var progIdParts = progIdFromRegistry.Split('.');
                if (progIdParts.Length > 1)
                    return progIdParts[1];
                else
                    return progIdParts[0];
            }

            return progIdFromRegistry;
        }
        #endregion // Driver Detection
    }
}
