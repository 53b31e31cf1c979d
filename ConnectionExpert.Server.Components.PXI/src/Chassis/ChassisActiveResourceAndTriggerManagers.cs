/*
 * The PXI resource managers and generic trigger managers installed in the PXISA services tree
 * (SOFTWARE\PXISA\Services\Resource Managers\<name>, ...\Trigger Managers\<name> with a Library of its own), and the
 * active ones with their custom-mode flags in the PXISA configuration file (<PxiConfigBranch>\<PxiConfigFile>,
 * by default %ProgramData%\PXISA\configuration.ini: [ResourceManager] Name, CustomMode; [TriggerManager] Name, CustomMode).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConnectionExpert.Native;
using Connectivity.Common;
using Microsoft.Win32;

namespace ConnectionExpert.Server.Components.PXI.Chassis
{
    /// <summary>
    /// Lists the installed resource and trigger managers from the 32-bit view of HKLM, and reads or
    /// writes the active choices in the configuration file whose path is built in the constructor.
    /// </summary>
    public class ChassisActiveResourceAndTriggerManagers
    {
        private const string ResourceManagerRootKey = @"SOFTWARE\PXISA\Services\Resource Managers";
        private const string TriggerManagerRootKey = @"SOFTWARE\PXISA\Services\Trigger Managers";
        private const string ResourceManagerSection = "ResourceManager";
        private const string TriggerManagerSection = "TriggerManager";

        private readonly ILogger mLogger;
        private readonly string mConfigFile;

        public ChassisActiveResourceAndTriggerManagers(IConfiguration configuration, ILoggerFactory loggerFactory)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (loggerFactory == null) throw new ArgumentNullException(nameof(loggerFactory));
            mLogger = loggerFactory.CreateLogger<ChassisActiveResourceAndTriggerManagers>();
            mConfigFile = Path.Combine(configuration.PxiConfigBranch(), configuration.PxiConfigFile());
        }

        public List<string> InstalledResourceManagers
        {
            // Includes every subkey name under the resource manager root, with no check for a
            // library.
            get { return SubKeyNames(ResourceManagerRootKey, false); }
        }

        public List<string> InstalledTriggerManagers
        {
            // Includes a trigger manager only when Utility.LibraryOf finds a non-empty library for
            // its subkey.
            get { return SubKeyNames(TriggerManagerRootKey, true); }
        }

        public string GetActiveResourceManager()
        {
            return ReadValue(mConfigFile, ResourceManagerSection, "Name");
        }

        /// <summary>
        /// A mode counts as automatic unless its trimmed CustomMode is exactly "1". If the file is
        /// missing, both names come back empty and both modes read as automatic.
        /// </summary>
        public PxiSystemSettingModel GetRmTmSettings()
        {
            return new PxiSystemSettingModel
            {
                ActiveResourceManager = ReadValue(mConfigFile, ResourceManagerSection, "Name"),
                ActiveTriggerManager = ReadValue(mConfigFile, TriggerManagerSection, "Name"),
                IsRmAuto = ReadValue(mConfigFile, ResourceManagerSection, "CustomMode") != "1",
                IsTmAuto = ReadValue(mConfigFile, TriggerManagerSection, "CustomMode") != "1"
            };
        }

        // A manager chosen in custom mode must be installed; nothing is written otherwise.
        public bool SetRmTmSetting(PxiSystemSettingModel setting)
        {
            // A name is checked only for a mode in custom mode, and the check ignores case. A null
            // name is treated as empty, so it fails the check. Each property access reads the
            // registry again.
            if (setting == null
                || (!setting.IsRmAuto && !InstalledResourceManagers.Contains(setting.ActiveResourceManager ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                || (!setting.IsTmAuto && !InstalledTriggerManagers.Contains(setting.ActiveTriggerManager ?? string.Empty, StringComparer.OrdinalIgnoreCase)))
            {
                return false;
            }
            try
            {
                // The existing lines are edited in place, so other sections, keys and comments in
                // the file are kept. A missing file starts as an empty list.
                List<string> lines = File.Exists(mConfigFile) ? File.ReadAllLines(mConfigFile).ToList() : new List<string>();
                SetValue(lines, ResourceManagerSection, "Name", setting.ActiveResourceManager ?? string.Empty);
                SetValue(lines, ResourceManagerSection, "CustomMode", setting.IsRmAuto ? "0" : "1");
                SetValue(lines, TriggerManagerSection, "Name", setting.ActiveTriggerManager ?? string.Empty);
                SetValue(lines, TriggerManagerSection, "CustomMode", setting.IsTmAuto ? "0" : "1");
                // The folder is created first, so the first save works even when the configuration
                // folder does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(mConfigFile));
                File.WriteAllLines(mConfigFile, lines);
                return true;
            }
            catch (Exception e)
            {
                mLogger.LogError("Failed to save the PXI resource and trigger manager settings: " + e.Message);
                return false;
            }
        }

        // The active generic trigger manager named in the default PXISA configuration file.
        internal static string ReadActiveTriggerManager()
        {
            // Ignores the configured path and always reads the default ProgramData location. Being
            // static, it needs no configuration or logger.
            return ReadValue(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PXISA", "configuration.ini"), TriggerManagerSection, "Name");
        }

        private static string ReadValue(string file, string section, string key)
        {
            // A missing file gives an empty string. Otherwise the value read is trimmed.
            return File.Exists(file) ? new IniFileProcessor(file).IniReadValue(section, key).Trim() : string.Empty;
        }

        /// <summary>
        /// Finds the section header ignoring case and spaces, and treats the next line starting
        /// with "[" as the section's end. The first line in the section with a matching key is
        /// rewritten. With no match, the key is inserted just before the next header. For example,
        /// with lines [ResourceManager], Name=A, [TriggerManager], setting CustomMode gives end=2,
        /// and CustomMode=1 is inserted at index 2. A missing section is added at the end of the
        /// file.
        /// </summary>
        private static void SetValue(List<string> lines, string section, string key, string value)
        {
            int start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
                return;
            }
            int end = lines.FindIndex(start + 1, l => l.Trim().StartsWith("["));
            end = end < 0 ? lines.Count : end;
            for (int i = start + 1; i < end; i++)
            {
                int eq = lines[i].IndexOf('=');
                // eq > 0 skips lines that have no '=' or that start with one.
                if (eq > 0 && lines[i].Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = key + "=" + value;
                    return;
                }
            }
            lines.Insert(end, key + "=" + value);
        }

        /// <summary>
        /// A missing root key gives an empty list. Registry errors are logged as warnings, and
        /// whatever names were already gathered are returned.
        /// </summary>
        private List<string> SubKeyNames(string root, bool withOwnLibrary)
        {
            List<string> names = new List<string>();
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey key = hklm.OpenSubKey(root))
                {
                    if (key != null)
                    {
                        names.AddRange(key.GetSubKeyNames().Where(n => !withOwnLibrary || Utility.LibraryOf(hklm, root + "\\" + n) != string.Empty));
                    }
                }
            }
            catch (Exception e)
            {
                mLogger.LogWarning("Failed to read " + root + ": " + e.Message);
            }
            return names;
        }
    }
}
