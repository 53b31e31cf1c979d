/*
 * Finds SFP applications registered under a fixed local-machine registry path and turns each one
 * into one RawSfpModel per supported instrument model. DiscoverInstalledDrivers clears the cached
 * list, runs ExtractSfpList into that same list and marks discovery done. Drivers then returns
 * that list until Clear sets NeedToDiscover again. For each application key, the schema version is
 * checked and the ConnectionExpert and ExecutableInformation subkeys are read. Only applications
 * flagged both as SFP and to be started from the instrument pane are expanded over their
 * SupportedInstruments manufacturer and model subkeys, and registry failures are logged instead of
 * thrown.
 */
using System;
using System.Collections.Generic;
using ConnectionExpert.Framework;
using ConnectionExpert.DataContracts;
using Microsoft.Win32;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.IviDriver
{
    public class InstalledSfpDrivers2: IInstalledIviDrivers<RawSfpModel>
    {
        /// <summary>
        /// Read below HKEY_LOCAL_MACHINE only; each subkey of this path describes one application.
        /// </summary>
        readonly string sfp2RegistryPath = @"SOFTWARE\Keysight\ApplicationInformation";
        readonly string SupportedInstrumentsKeyName = @"SupportedInstruments";

        readonly string SchemaVersionValueName = @"SchemaVersion";
        readonly string DescriptionValueName = @"Description";

        readonly string ExecutableKeyName = @"ExecutableInformation";
        readonly string ExecutableNameValueName = @"ExecutableName";
        readonly string InstallDirValueName = @"InstallDir";
        readonly string VersionValueName = @"Version";
        readonly string InvocationParametersValueName = @"InvocationParameters";

        readonly string ConnectionExpertKeyName = @"ConnectionExpert";
        readonly string ShowInCEValueName = @"StartFromInstrumentPane";
        readonly string IsSfpValueName = @"IsSfp";
        readonly string ToolTipValueName = @"ToolTip";
        readonly string LabelValueName = @"Label";


        /// <summary>
        /// Only application keys whose SchemaVersion equals this string are read. The same string
        /// is also passed as the default, so a key with no SchemaVersion value is accepted too.
        /// </summary>
        readonly string SupportedSchemaValue = @"1.0.0.0";

        private ILogger mLogger;

        public InstalledSfpDrivers2(ILoggerFactory loggerFactory)
        {
            mLogger = loggerFactory.CreateLogger<InstalledSfpDrivers2>();
        }

        /// <summary>
        /// Cache shared by DiscoverInstalledDrivers, Drivers and Clear. ExtractSfpList appends to
        /// it directly, so entries added before a registry error stay in the list.
        /// </summary>
        private List<RawSfpModel> mDrivers = new List<RawSfpModel>();

        /// <summary>
        /// Recreated at the start of each ExtractSfpList call; every key open and value read goes
        /// through it.
        /// </summary>
        private InstalledSfpDrivers.ReadOnlyRegistryAccessor RegAccessor { get; set; }

        public List<RawSfpModel> DiscoverInstalledDrivers()
        {
            // Emptying the list first keeps repeated discovery from adding the same applications
            // twice.
            Clear();

            ExtractSfpList(sfp2RegistryPath, mDrivers);

            // Set even when the scan stopped on an exception, so a failed scan is not rerun until
            // Clear is called.
            mNeedToDiscover = false;

            // This is the same list instance that Drivers returns.
            return mDrivers;
        }

        public List<RawSfpModel> Drivers { get { return mDrivers; } }
        
        public void Clear()
        {
            mDrivers.Clear();
            // Makes the next caller that checks NeedToDiscover rescan the registry.
            mNeedToDiscover = true;
        }

        bool mNeedToDiscover = true;
        public bool NeedToDiscover { get { return mNeedToDiscover; } }

        private void ExtractSfpList(string sfp2RegistryPath, List<RawSfpModel> sfps)
        {
            // This is our SFP hack to fish SFPs out of the registry. Note that the SFP code also looks for
            // registry entries in
            // HKEY_CURRENT_USER\SOFTWARE\Keysight\ApplicationInformation
            // but we do not need (nor want to handle) such cases here.
            RegAccessor = new InstalledSfpDrivers.ReadOnlyRegistryAccessor();
            string rootKeyPath = sfp2RegistryPath;
            try
            {
                // Look for registry keys that describe SFP apps.
                using (var topKey = RegAccessor.OpenSubKey(Registry.LocalMachine, rootKeyPath))
                {
                    // If the application root key is missing, there are no SFPs and the list stays
                    // empty.
                    if (topKey == null)
                        return;

                    // Go through the keys looking for SFP descriptions
                    foreach (string vendorName in RegAccessor.GetSubKeyNames(topKey))
                    {
                        using (var vendorKey = RegAccessor.OpenSubKey(topKey, vendorName))
                        {
                            // A subkey that cannot be opened is skipped. A continue inside the
                            // using blocks still disposes every key opened so far.
                            if (vendorKey == null)
                                continue;

                            // Make sure the schema version is correct.
                            if (RegAccessor.GetValue(vendorKey, SchemaVersionValueName, SupportedSchemaValue) != SupportedSchemaValue)
                                continue;
                            // A missing value reads back as the typed default passed in: an empty
                            // string here, and false for the booleans below.
                            var description = RegAccessor.GetValue(vendorKey, DescriptionValueName, string.Empty);

                            // Some keys can be in the unmanaged part of the registration space. These are
                            // not detected by using the ConnectionExpert registration code, because the
                            // tree to be searched is specified at compile-time.
                            bool showInCE = false;
                            bool isSfp = false;
                            string label = string.Empty;
                            string toolTip = string.Empty;
                            string executableName = string.Empty;
                            string installDir = string.Empty;
                            string version = string.Empty;
                            string invocationParameters = string.Empty;

                            using (var connectionExpertKey = RegAccessor.OpenSubKey(vendorKey, ConnectionExpertKeyName))
                            {
                                // Without a ConnectionExpert subkey the application is ignored
                                // entirely, whatever its executable data.
                                if (connectionExpertKey == null)
                                    continue;

                                label = RegAccessor.GetValue(connectionExpertKey, LabelValueName, string.Empty);
                                toolTip = RegAccessor.GetValue(connectionExpertKey, ToolTipValueName, string.Empty);
                                isSfp = RegAccessor.GetValue(connectionExpertKey, IsSfpValueName, false);
                                showInCE = RegAccessor.GetValue(connectionExpertKey, ShowInCEValueName, false);
                            }

                            using (var executableKey = RegAccessor.OpenSubKey(vendorKey, ExecutableKeyName))
                            {
                                // To be listed, an application needs an ExecutableInformation
                                // subkey with a non-empty ExecutableName and a non-empty
                                // InstallDir; Version and InvocationParameters may be empty.
                                if (executableKey == null)
                                    continue;
                                executableName = RegAccessor.GetValue(executableKey, ExecutableNameValueName, string.Empty);
                                if (executableName.Length == 0)
                                    continue;
                                installDir = RegAccessor.GetValue(executableKey, InstallDirValueName, string.Empty);
                                if (installDir.Length == 0)
                                    continue;

                                version = RegAccessor.GetValue(executableKey, VersionValueName, string.Empty);
                                invocationParameters = RegAccessor.GetValue(executableKey, InvocationParametersValueName, string.Empty);
                            }
                            
                            // The SFP will appear in the CE Instrument Pane if it is an SFP and it is
                            // designated to be shown in CE.
                            if (isSfp && showInCE)
                            {
                                // An application flagged as SFP adds nothing if it has no
                                // SupportedInstruments subkey, or no manufacturer or model subkeys
                                // under it.
                                using (var supportedInstrumentsKey = RegAccessor.OpenSubKey(vendorKey, SupportedInstrumentsKeyName))
                                {
                                    if (supportedInstrumentsKey != null)
                                    {
                                        foreach (string manufacturerName in RegAccessor.GetSubKeyNames(supportedInstrumentsKey))
                                        {
                                            using (var manufacturerKey = RegAccessor.OpenSubKey(supportedInstrumentsKey, manufacturerName))
                                            {
                                                if (manufacturerKey != null)
                                                {
                                                    foreach (string instrumentModelNumber in RegAccessor.GetSubKeyNames(manufacturerKey))
                                                    {
                                                        // One entry is added per model subkey. An
                                                        // application listing manufacturer A with models M1
                                                        // and M2 yields two entries that differ only in
                                                        // ModelNumber.
                                                        var sfpInfo = new RawSfpModel();
                                                        sfpInfo.Description = description;
                                                        sfpInfo.ProgId = string.Empty; // Not used by this server
                                                        sfpInfo.Path = installDir;
                                                        sfpInfo.ExecutableName = executableName;
                                                        sfpInfo.Version = version;
                                                        sfpInfo.InvocationParametersTemplate = invocationParameters;
                                                        sfpInfo.Label = label;
                                                        sfpInfo.ToolTip = toolTip;
                                                        sfpInfo.IsSfp = isSfp;
                                                        sfpInfo.ShowInCE = showInCE;
                                                        // Manufacturer and model number come from the subkey
                                                        // names, not from registry values.
                                                        sfpInfo.Manufacturer = manufacturerName;
                                                        sfpInfo.ModelNumber = instrumentModelNumber;
                                                        sfps.Add(sfpInfo);
                                                    } // model number
                                                }
                                            } // manufacturer
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the scan is passed to the logger here and not rethrown, so
                // DiscoverInstalledDrivers still returns whatever was collected.
                ex.Handle(mLogger);
            }
        }

    }
}
