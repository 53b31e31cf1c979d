/*
 * Gives typed accessors for configuration keys named in ConfigurationNames. Most accessors pass a
 * default that applies when the key is absent; the two buffer-time accessors pass none. The log
 * file name is turned into a path under the configuration data folder, and the extension-folder
 * accessors combine the configured folder name with the application base directory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server
{
    public class ConfigurationNames
    {
        public const string AceApiBufferTime = "AceApiBufferTime";
        public const string PublicApiBufferTime = "PublicApiBufferTime";
        public const string AceLogFile = "ApplicationUtilities.IoLibsDiscoveryLogFileName";
        public const string AceLogFileMaxSize = "ApplicationUtilities.ApplicationLogFileSize";
        public const string AceLogFileFlushAfterWrite = "ApplicationUtilities.FlushAfterWriteToLogFile";
        public const string InternalExtensionFolder = "InternalExtensionFolder";
        public const string CustomExtensionFolder = "CustomExtensionFolder";
    }

    public static class ConfigurationExtensions
    {
        public static int AceApiBufferTime(this IConfiguration configuration)
        {
            // Unlike the other accessors, no default is passed here. What a missing key yields is
            // decided by IConfiguration.GetValue.
            return configuration.GetValue<int>(ConfigurationNames.AceApiBufferTime);
        }

        public static int PublicApiBufferTime(this IConfiguration configuration)
        {
            return configuration.GetValue<int>(ConfigurationNames.PublicApiBufferTime);
        }

        public static string AceLogFile(this IConfiguration configuration)
        {
            // "IOLibsDiscovery.log" is used when the key is missing. The name is then resolved
            // into a full path before it is returned.
            var logFileName = configuration.GetValue(ConfigurationNames.AceLogFile, "IOLibsDiscovery.log");
            // return path with higher level application files directory
            return logFileName.GetConfigurationDataFolderPath();
        }

        public static int AceLogFileMaxSize(this IConfiguration configuration)
        {
            // The value 2000000 is returned when the key is missing.
            return configuration.GetValue(ConfigurationNames.AceLogFileMaxSize, 2000000);
        }

        public static bool AceLogFileFlushAfterWrite(this IConfiguration configuration)
        {
            // Flushing after each write is on unless configuration sets it to false.
            return configuration.GetValue(ConfigurationNames.AceLogFileFlushAfterWrite, true);
        }

        public static string InternalExtensionFolder(this IConfiguration configuration)
        {
            return configuration.GetValue(ConfigurationNames.InternalExtensionFolder, "ServerComponents");
        }

        public static string CustomExtensionFolder(this IConfiguration configuration)
        {
            return configuration.GetValue(ConfigurationNames.CustomExtensionFolder, "CustomServerComponents");
        }

        public static string InternalExtensionRelatedFolder(this IConfiguration configuration)
        {
            var folderName = configuration.InternalExtensionFolder();
            // Path.Combine returns the second argument unchanged when it is rooted. An absolute
            // configured folder therefore replaces the base directory, while the default
            // "ServerComponents" becomes a subfolder of the base directory.
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folderName);
        }

        public static string CustomExtensionRelatedFolder(this IConfiguration configuration)
        {
            var folderName = configuration.CustomExtensionFolder();
            // This follows the same combining rule, with "CustomServerComponents" as the default
            // subfolder.
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folderName);
        }
    }
}
