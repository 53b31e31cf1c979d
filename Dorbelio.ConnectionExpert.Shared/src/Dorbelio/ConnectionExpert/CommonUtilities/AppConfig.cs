// Application settings of the connection expert's shared store, read by SQLitePersistedDataAccess and
// DorbelioSetupClient: the data store is the file named by the "Storage" setting (default IOLibraries.db), placed in
// the suite's data folder under CommonApplicationData when the setting is not a rooted path.
using System;
using System.Configuration;
using System.IO;

namespace Dorbelio.ConnectionExpert.CommonUtilities
{
    public interface IAppConfig
    {
        string DataStorePath { get; }
    }

    /// <summary>The program's appSettings.</summary>
    public class ConfigSettings
    {
        public string Get(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }
    }

    public class AppConfig : IAppConfig
    {
        private readonly ConfigSettings settings;

        public AppConfig(ConfigSettings settings)
        {
            this.settings = settings;
        }

        public string DataStorePath
        {
            get
            {
                string path = settings.Get("Storage", "IOLibraries.db");
                if (Path.IsPathRooted(path))
                {
                    return path;
                }

                string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.Combine("Keysight", "Keysight IO Libraries"));
                return Path.Combine(dataFolder, path);
            }
        }
    }
}
