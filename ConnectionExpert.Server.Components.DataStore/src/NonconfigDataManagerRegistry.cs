/*
 * Stores non-configuration settings in the registry area selected by IoRegistrySelect.Iol:
 * "Dorbelio" info as values on the root key, and VISA info, Tulip parameters and instrument
 * favorites in the VisaInfo, Params and InstrumentFavorites subkeys. A static lock makes reads and
 * saves exclusive across all instances in the process. Each call opens its own RegistryAccessor
 * and passes it to per-section helpers. Reads normalise the VISA Logging value and expand each
 * favorite into several name variants. Saves write every key held in the data, then delete
 * registry favorites whose names the data no longer contains.
 */
using System;
using System.Linq;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.DataStore
{
    public class NonconfigDataManagerRegistry : INonconfigDataStore
    {
        /// <summary>
        /// Static, so one lock is shared by every instance in the process.
        /// </summary>
        static object _registryAccessLock = new object();

        /// <summary>
        /// Root values with these names are written as integers when their text parses as an int;
        /// all other root values are written as strings.
        /// </summary>
        private string[] _legacyDwordValueNames = new[]
        {
            "CurrentVersionNumber",
            "InstallLevel",
            "IOCFGRebootVal",
            "IOLibrariesVisaPresent",
            "Platform"
        };

        /// <summary>
        /// Creates a new nonconfig store
        /// </summary>
        public NonconfigDataManagerRegistry()
        {
        }

        /// <summary>
        /// Get config data from the data store.
        /// </summary>
        /// <returns></returns>
        public NonconfigData GetNonconfigData()
        {
            NonconfigData data = new NonconfigData();
            
            lock (_registryAccessLock)
            {
                String[] keys = GetSectionKeys();
                // When the root key has no subkeys, empty data is returned and even the root
                // values are not read.
                if (keys.Length == 0) // ignore bogus selection if no subkeys exist
                {
                    return data;
                }

                using (RegistryAccessor registryAccessor = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.Iol))
                {
                    // A helper whose subkey is absent returns early, leaving that section of data
                    // empty.
                    GetTulipParamInfo(data, registryAccessor);
                    GetVisaInfo(data, registryAccessor);
                    GetDorbelioInfo(data, registryAccessor);
                    GetInstrumentFavorites(data, registryAccessor);
                }
            }
            return data;
        }

        /// <summary>
        /// Save data to the data store.
        /// </summary>
        /// <param name="elements"></param>
        public void SaveNonconfigData(NonconfigData elements)
        {
            lock (_registryAccessLock)
            {
                using (RegistryAccessor registryAccessor = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.Iol))
                {
                    foreach (String key in elements.AllDorbelioInfoKeys())
                    {
                        SaveDorbelioInfo(key, elements.GetDorbelioInfo(key, String.Empty), registryAccessor);
                    }

                    foreach (String key in elements.AllVisaInfoKeys())
                    {
                        SaveVisaInfo(key, elements.GetVisaInfo(key, String.Empty), registryAccessor);
                    }

                    foreach (String key in elements.AllTulipParamKeys())
                    {
                        SaveTulipParamInfo(key, elements.GetTulipParam(key), registryAccessor);
                    }

                    // The saved key list is kept for the pruning pass below.
                    var keys = elements.AllInstrumentFavoriteKeys();
                    foreach (String key in keys)
                    {
                        // A key with no stored favorite defaults to FavoriteValue.Favorite, and
                        // the enum is written as its name text.
                        var value = elements.GetInstrumentFavorite(key, FavoriteValue.Favorite).ToString();
                        SaveInstrumentFavorite(key, value, registryAccessor);
                    }

                    using (var favorites = registryAccessor.OpenSubkey("InstrumentFavorites"))
                    {
                        if (favorites != null)
                        {
                            foreach (var key in favorites.GetValueNames())
                            {
                                // The comparison ignores case, so a registry value "MyScope"
                                // survives when the data holds "MYSCOPE". Favorites not in the
                                // data are deleted, so the subkey ends up matching the saved set.
                                if (!keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                                {
                                    favorites.DeleteValue(key);
                                }
                            }
                        }
                    }
                }
            }
        }

        void GetDorbelioInfo(NonconfigData config, IRegistryAccessor root)
        {
            foreach (var name in root.GetValueNames())
            {
                // Every root value is read as an object and kept as text; an integer value becomes
                // its decimal string.
                var value = root.GetValueObject(name).ToString();
                config.AddDorbelioInfo(name, value);
            }
        }

        void SaveDorbelioInfo(String name, String value, IRegistryAccessor root)
        {
            int iValue = -1;
            // Example: "Platform" with "3" is written as the integer 3, while "Platform" with "x",
            // or any name not in the list, is written as a string.
            if (_legacyDwordValueNames.Contains(name) && int.TryParse(value, out iValue))
            {
                root.SetValue(name, iValue);
            }
            else 
            {
                root.SetValue(name, value);
            }
        }

        void DeleteDorbelioInfo(String name, IRegistryAccessor root)
        {
            root.DeleteValue(name);
        }

        private void GetVisaInfo(NonconfigData config, IRegistryAccessor root)
        {
            using (var visaInfo = root.OpenSubkey("VisaInfo"))
            {
                if (visaInfo == null)
                {
                    return;
                }

                var valueNames = visaInfo.GetValueNames();
                foreach (String name in valueNames)
                {
                    var value = visaInfo.GetValueObject(name).ToString();
                    // The Logging name is matched ignoring case. "ODS" maps to "DEBUGGER" and
                    // "SICL" to "EVENTVIEWER". Unknown values become "OFF". "OFF", "DEBUGGER" and
                    // "EVENTVIEWER" pass through unchanged, so "off" keeps its lower case.
                    if (name.ToUpper() == "Logging".ToUpper())
                    {
                        switch (value.ToUpper())
                        {
                            case "OFF": break;
                            case "DEBUGGER": break;
                            case "EVENTVIEWER": break;
                            case "ODS": value = "DEBUGGER"; break;
                            case "SICL": value = "EVENTVIEWER"; break;
                            default: value = "OFF"; break;
                        }
                    }
                    config.AddVisaInfo(name, value);
                }
            }
        }

        private void SaveVisaInfo(String name, String value, IRegistryAccessor root)
        {
            // CreateSubKey is used so the VisaInfo subkey exists before the value is written.
            using (var visaInfo = root.CreateSubKey("VisaInfo"))
            {
                visaInfo.SetValue(name, value);
            }
        }

        private void DeleteVisaInfo(String name, IRegistryAccessor root)
        {
            using (var visaInfo = root.OpenSubkey("VisaInfo"))
            {
                visaInfo.DeleteValue(name);
            }
        }

        private void GetTulipParamInfo(NonconfigData config, IRegistryAccessor root)
        {
            using (var parameterInfo = root.OpenSubkey("Params"))
            {
                if (parameterInfo == null)
                {
                    return;
                }

                // Every Params value is read as text, with no filtering or mapping.
                foreach (String name in parameterInfo.GetValueNames())
                {
                    var value = parameterInfo.GetValueObject(name).ToString();
                    config.AddTulipParam(name, value);
                }
            }
        }

        private void SaveTulipParamInfo(String name, String value, IRegistryAccessor root)
        {
            // CreateSubKey ensures Params exists before writing.
            using (var parameterInfo = root.CreateSubKey("Params"))
            {
                parameterInfo.SetValue(name, value);
            }
        }

        private void DeleteTulipParamInfo(String name, IRegistryAccessor root)
        {
            using (var parameterInfo = root.OpenSubkey("Params"))
            {
                parameterInfo.DeleteValue(name);
            }
        }

        private void GetInstrumentFavorites(NonconfigData config, IRegistryAccessor root)
        {
            using (var favorites = root.OpenSubkey("InstrumentFavorites"))
            {
                if (favorites == null)
                {
                    return;
                }

                foreach (var name in favorites.GetValueNames())
                {
                    var value = favorites.GetValueObject(name).ToString();
                    // Each stored favorite is also added under three names built by Combine with
                    // "HISlip", "Vxi11" and "ScpiRaw", all with the same value.
                    var hislip = name.Combine("HISlip");
                    var vxi11 = name.Combine("Vxi11");
                    var scpi = name.Combine("ScpiRaw");
                    config.AddInstrumentFavorite(name, value);
                    config.AddInstrumentFavorite(hislip, value);
                    config.AddInstrumentFavorite(vxi11, value);
                    config.AddInstrumentFavorite(scpi, value);
                }
            }
        }

        private void SaveInstrumentFavorite(String name, String value, IRegistryAccessor root)
        {
            // CreateSubKey ensures InstrumentFavorites exists before writing.
            using (var favorites = root.CreateSubKey("InstrumentFavorites"))
            {
                favorites.SetValue(name, value);
            }
        }

        private void DeleteInstrumentFavorite(String name, IRegistryAccessor root)
        {
            using (var favorites = root.OpenSubkey("InstrumentFavorites"))
            {
                favorites.DeleteValue(name);
            }
        }

        private String[] GetSectionKeys()
        {
            // Starts as an empty array, so the Length check in GetNonconfigData holds when nothing
            // is found.
            String[] subkeys = new String[0];

            using (RegistryAccessor registryAccessor = new RegistryAccessor(RegistryAccessor.IoRegistrySelect.Iol))
            {
                subkeys = registryAccessor.GetSubKeyNames();
            }

            return subkeys;
        }
    }
}
