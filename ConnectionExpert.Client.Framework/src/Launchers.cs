/*
 * Starting the programs the client offers next to an instrument: the IO tools (Interactive IO,
 * IO Monitor, the VXI resource manager), Command Expert and BenchVue when installed, and an
 * instrument's soft front panel (SFP) found through the SFP information repository (as a DataContracts
 * AppLaunchModel).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ConnectionExpert.DataContracts;
using Connectivity.Common;
using Microsoft.Win32;

namespace ConnectionExpert.Client.Framework
{
    /// <summary>The soft front panels installed for each instrument model.</summary>
    public interface ISfpInfoRepository
    {
        /// <summary>
        /// Returns the soft front panels registered for a model number; the caller below takes only
        /// the first one.
        /// </summary>
        IEnumerable<RawSfpModel> GetSfps(string modelNumber);
    }

    /// <summary>
    /// Turns an instrument model and a VISA address into the executable path and command line of a
    /// soft front panel.
    /// </summary>
    public static class SfpLaunchExtensions
    {
        /// <summary>The first soft front panel of the model, to be started for the address; null when there is none.</summary>
        public static AppLaunchModel BuildSfpLaunchModel(this IServiceProvider serviceProvider, string modelName, string address, string parameter)
        {
            // A missing repository, a null result and an empty sequence all end as a null sfp, so
            // the caller gets null instead of an exception.
            var sfp = serviceProvider.GetService<ISfpInfoRepository>()?.GetSfps(modelName)?.FirstOrDefault();
            if (sfp == null)
            {
                return null;
            }

            // An empty template falls back to "%1", so the address alone becomes the first
            // argument.
            var template = string.IsNullOrEmpty(sfp.InvocationParametersTemplate) ? "%1" : sfp.InvocationParametersTemplate;
            // Each "%1" in the template is replaced by the address, and the extra parameter is
            // appended after a space; Trim removes the space left when the parameter is empty. For
            // example, template "-a %1", address "TCPIP0::host::inst0::INSTR" and parameter ""
            // give "-a TCPIP0::host::inst0::INSTR".
            return new AppLaunchModel
            {
                Path = System.IO.Path.Combine(sfp.Path ?? string.Empty, sfp.ExecutableName ?? string.Empty),
                Parameter = (template.Replace("%1", address ?? string.Empty) + " " + (parameter ?? string.Empty)).Trim()
            };
        }

        public static AppLaunchModel BuildSfpLaunchModel(this IServiceProvider serviceProvider, InstrumentViewModel instrument, string address)
        {
            // A null instrument gives null. Otherwise the instrument's Model is used as the model
            // name, with no extra parameter.
            return instrument == null ? null : serviceProvider.BuildSfpLaunchModel(instrument.Model, address, string.Empty);
        }
    }

    /// <summary>Starts the IO tools installed with the IO libraries.</summary>
    public class ExternalApp
    {
        /// <summary>
        /// May be null; Run then uses each tool's default path.
        /// </summary>
        private readonly IConfiguration mConfiguration;

        public ExternalApp(IConfiguration configuration)
        {
            mConfiguration = configuration;
        }

        public void RunInteractiveIo(string visaAddress)
        {
            Run("InteractiveIoPath", "IIO.exe", visaAddress);
        }

        public void RunIoMonitor()
        {
            Run("IoMonitorPath", "IOMonitor.exe", string.Empty);
        }

        public void RunCommandExpert(string arguments)
        {
            // The default path comes from the install folder in the registry. It is null when the
            // program is not installed, so nothing starts unless a setting supplies a path.
            Run("CommandExpertPath", RegistryHelper.GetInstallPath(RegistryHelper.CommandExpertKey, "CommandExpert.exe"), arguments);
        }

        public void RunBenchVue(string arguments)
        {
            Run("BenchVuePath", RegistryHelper.GetInstallPath(RegistryHelper.BenchVueKey, "BenchVue.exe"), arguments);
        }

        internal void Run(string settingKey, string defaultPath, string arguments)
        {
            // A configured path overrides the default. The default is used when there is no
            // configuration or when GetValue yields null.
            var path = mConfiguration?.GetValue(settingKey, defaultPath) ?? defaultPath;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // With UseShellExecute the shell resolves the file, so a bare name such as IIO.exe can
            // start without a folder. A path that cannot be started makes Process.Start throw, and
            // Run does not catch it.
            Process.Start(new ProcessStartInfo(path, arguments ?? string.Empty) { UseShellExecute = true });
        }
    }

    public static class ExternalAppExtensions
    {
        public static void LaunchVxiResourceManager(ExternalApp app, string arguments)
        {
            // A null app starts nothing.
            app?.Run("VxiResourceManagerPath", "resmgr.exe", arguments);
        }
    }

    /// <summary>Whether the vendor's other programs are installed (their uninstall registration).</summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// The key is read under HKEY_LOCAL_MACHINE, and its InstallDir value gives the program's
        /// folder.
        /// </summary>
        internal const string CommandExpertKey = @"SOFTWARE\Command Expert";
        internal const string BenchVueKey = @"SOFTWARE\BenchVue";

        public static bool IsCommandExpertInstalled()
        {
            // Passing no executable returns the folder alone. An installation counts as present
            // only when InstallDir is a non-empty string.
            return !string.IsNullOrEmpty(GetInstallPath(CommandExpertKey, null));
        }

        public static bool IsBenchVueInstalled()
        {
            return !string.IsNullOrEmpty(GetInstallPath(BenchVueKey, null));
        }

        internal static string GetInstallPath(string key, string executable)
        {
            try
            {
                // OpenSubKey returns null for a missing key, so subKey? turns that case into a
                // null folder.
                using (var subKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    var folder = subKey?.GetValue("InstallDir") as string;
                    // Returns null without a folder, the folder when no executable is given, and
                    // otherwise both joined. For example, InstallDir "C:\Tools" with "app.exe"
                    // gives "C:\Tools\app.exe".
                    return string.IsNullOrEmpty(folder) ? null : executable == null ? folder : Path.Combine(folder, executable);
                }
            }
            catch (Exception)
            {
                // Registry errors are treated like a missing installation.
                return null;
            }
        }
    }

    public static class OsInformation
    {
        public static bool isARM()
        {
            // True for both 32-bit and 64-bit ARM. The check is on the operating system's
            // architecture, not the process's.
            return RuntimeInformation.OSArchitecture == Architecture.Arm || RuntimeInformation.OSArchitecture == Architecture.Arm64;
        }
    }
}
