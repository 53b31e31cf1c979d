/*
 * Where the instrument information database is kept and where its updates are fetched from (read by ConnectionExpert.Server's
 * InstrumentInfo). Settings InstrumentInformationPath (a rooted path, or a name in the configuration data folder
 * <CommonApplicationData>\Keysight\Keysight IO Libraries) and InstrumentInformationUrl (none by default).
 */
using System;
using System.IO;

namespace Connectivity.Common
{
    public static class InstrumentInformationConfigurationExtensions
    {
        public const string InstrumentInformationPathKey = "InstrumentInformationPath";
        public const string InstrumentInformationUrlKey = "InstrumentInformationUrl";

        public static string InstrumentInformationPath(this IConfiguration configuration)
        {
            var path = configuration.GetValue(InstrumentInformationPathKey, "InstrumentInformation.db");
            return Path.IsPathRooted(path)
                ? path
                : Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Keysight\Keysight IO Libraries"), path);
        }

        public static string InstrumentInformationUrl(this IConfiguration configuration)
        {
            return configuration.GetValue(InstrumentInformationUrlKey, string.Empty);
        }
    }
}
