/*
 * Holds the in-memory records a configuration store reads and writes. ConfigDataRecord keeps a
 * case-insensitive string property bag with typed getters that fall back to a default when a value
 * is missing or does not parse, and its subclasses fix the record type and store their key-related
 * values as properties. ConfigureData groups interface, device and alias records and a
 * driver-to-agent map, each in a case-insensitive dictionary. DataAccessElement and
 * NameValueElement are plain rows with no parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>
    /// A persisted record: a key, a record type and name/value properties.
    /// </summary>
    public class ConfigDataRecord
    {
        /// <summary>
        /// Property names compare case-insensitively, so "agentname" and "AgentName" address the
        /// same entry.
        /// </summary>
        private Dictionary<string, string> mProperties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ConfigDataRecord(string key)
        {
            // A null key is stored as an empty string, so Key is never null after construction.
            Key = key ?? string.Empty;
        }

        public string Key { get; set; }

        public string Type { get; set; } = string.Empty;

        public string AgentName
        {
            get { return GetProperty("AgentName"); }
            set { AddProperty("AgentName", value); }
        }

        public Dictionary<string, string> Properties
        {
            get { return mProperties; }
            // Assigning null installs a new empty case-insensitive bag; an assigned dictionary is
            // used as is, with its own comparer.
            set { mProperties = value ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
        }

        public void AddProperty(string name, string value)
        {
            // Null values are stored as empty strings, so a property that is set never reads back
            // as null.
            mProperties[name] = value ?? string.Empty;
        }

        public void AddProperty(string name, object value)
        {
            // Uses the invariant culture, so 1.5 is stored as "1.5" whatever the machine's locale.
            AddProperty(name, value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public bool HasProperty(string name)
        {
            return mProperties.ContainsKey(name);
        }

        public string GetProperty(string name)
        {
            return GetProperty(name, string.Empty);
        }

        public string GetProperty(string name, string defaultValue)
        {
            string value;
            // Only a missing name gives the default; a property that is present but empty returns
            // the empty string.
            return mProperties.TryGetValue(name, out value) ? value : defaultValue;
        }

        public string GetString(string name)
        {
            return GetProperty(name, string.Empty);
        }

        public string GetString(string name, string defaultValue)
        {
            return GetProperty(name, defaultValue);
        }

        public int GetInt(string name)
        {
            return GetInt(name, 0);
        }

        public int GetInt(string name, int defaultValue)
        {
            // Passing null as the default lets a missing property reach ParseInt as null, which
            // then returns defaultValue.
            return ParseInt(GetProperty(name, null), defaultValue);
        }

        public uint GetUInt(string name)
        {
            return GetUInt(name, 0);
        }

        public uint GetUInt(string name, uint defaultValue)
        {
            string value = GetProperty(name, null);
            uint result;
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            // A "0x" prefix, in either case, switches to hex: "0x1F" gives 31, and "0xZZ" gives
            // the default.
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return uint.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
            }
            // Without a prefix, the value is parsed as a plain decimal.
            return uint.TryParse(value, out result) ? result : defaultValue;
        }

        public int GetLeadingInt(string name, int defaultValue)
        {
            return ParseLeadingInt(GetProperty(name, null), defaultValue);
        }

        public bool GetBool(string name)
        {
            return GetBool(name, false);
        }

        public bool GetBool(string name, bool defaultValue)
        {
            return ParseBool(GetProperty(name, null), defaultValue);
        }

        public List<string> GetAllPropertyNames()
        {
            return mProperties.Keys.ToList();
        }

        public static int ParseInt(string value, int defaultValue)
        {
            // Any value that is empty or does not parse as an int, decimal or "0x" hex, gives
            // defaultValue.
            int result = defaultValue;
            if (string.IsNullOrEmpty(value))
            {
                return result;
            }
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return int.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
            }
            return int.TryParse(value, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Parses the text before the first space ("123 ms" gives 123).
        /// </summary>
        public static int ParseLeadingInt(string value, int defaultValue)
        {
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            int index = value.IndexOf(' ');
            // Only the first token is parsed, so hex works here too: "0x10 bytes" gives 16, and
            // "ms 5" gives the default.
            return ParseInt(index < 0 ? value : value.Substring(0, index), defaultValue);
        }

        public static bool ParseBool(string value, bool defaultValue)
        {
            if (string.IsNullOrEmpty(value))
            {
                return defaultValue;
            }
            bool result;
            // bool.TryParse accepts "true" and "false" in any case.
            if (bool.TryParse(value, out result))
            {
                return result;
            }
            int number;
            // Integers are read as flags: "2" gives true and "0" gives false; text such as "yes"
            // gives the default.
            return int.TryParse(value, out number) ? number != 0 : defaultValue;
        }

        public override string ToString()
        {
            // Gives, for example, "Interface" followed by the record's key.
            return string.Format("{0} {1}", Type, Key);
        }
    }

    /// <summary>
    /// A persisted interface, keyed by its persistent id.
    /// </summary>
    public class InterfaceDataRecord : ConfigDataRecord
    {
        public InterfaceDataRecord(string persistentId) : base(persistentId)
        {
            // Type is set here, and the id is also written as a PersistentId property, so the id
            // is kept in the property bag as well as in Key.
            Type = "Interface";
            AddProperty("PersistentId", persistentId);
        }

        public string PersistentId
        {
            // Reads Key, not the PersistentId property, so it follows any later change to Key.
            get { return Key; }
        }
    }

    /// <summary>
    /// A persisted device, keyed by its persistent id.
    /// </summary>
    public class DeviceDataRecord : ConfigDataRecord
    {
        public DeviceDataRecord(string persistentId) : base(persistentId)
        {
            Type = "Device";
            AddProperty("PersistentId", persistentId);
        }

        public string PersistentId
        {
            get { return Key; }
        }

        /// <summary>Persistent id of the device's interface.</summary>
        public string ParentId
        {
            get { return GetProperty("ParentId"); }
            set { AddProperty("ParentId", value); }
        }
    }

    /// <summary>
    /// A VISA/SICL alias.
    /// </summary>
    public class AliasDataRecord : ConfigDataRecord
    {
        public AliasDataRecord(string name, string visaId) : base(name)
        {
            Type = "Alias";
            // The name goes into the property bag too, so Name can be read back from it; Name
            // falls back to Key only when AliasName is missing.
            AddProperty("AliasName", name);
            VisaId = visaId;
        }

        public string Name
        {
            get { return GetProperty("AliasName", Key); }
        }

        public string VisaId
        {
            get { return GetProperty("AliasVisaId"); }
            set { AddProperty("AliasVisaId", value); }
        }

        public string SiclId
        {
            get { return GetProperty("AliasSiclId"); }
            set { AddProperty("AliasSiclId", value); }
        }
    }

    /// <summary>
    /// The configuration a store holds: interfaces, devices, aliases and the agent mapping of each driver.
    /// </summary>
    public class ConfigureData
    {
        /// <summary>
        /// Each dictionary is keyed by the id its Add method receives, compared case-insensitively.
        /// Nothing ties that id to the record's own Key, and adding an existing id replaces the
        /// record.
        /// </summary>
        private readonly Dictionary<string, InterfaceDataRecord> mInterfaces = new Dictionary<string, InterfaceDataRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DeviceDataRecord> mDevices = new Dictionary<string, DeviceDataRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AliasDataRecord> mAliases = new Dictionary<string, AliasDataRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> mConfigAgents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void AddInterface(string persistentId, InterfaceDataRecord record)
        {
            mInterfaces[persistentId] = record;
        }

        public void AddDevice(string persistentId, DeviceDataRecord record)
        {
            mDevices[persistentId] = record;
        }

        public void AddAlias(string persistentId, AliasDataRecord record)
        {
            mAliases[persistentId] = record;
        }

        public void AddConfigAgentMapping(string name, string agent)
        {
            mConfigAgents[name] = agent;
        }

        public InterfaceDataRecord GetInterface(string persistentId)
        {
            InterfaceDataRecord record;
            // A missing id gives null.
            return mInterfaces.TryGetValue(persistentId, out record) ? record : null;
        }

        public DeviceDataRecord GetDevice(string persistentId)
        {
            DeviceDataRecord record;
            return mDevices.TryGetValue(persistentId, out record) ? record : null;
        }

        public AliasDataRecord GetAlias(string persistentId)
        {
            AliasDataRecord record;
            return mAliases.TryGetValue(persistentId, out record) ? record : null;
        }

        public string GetConfigAgent(string name)
        {
            string agent;
            // A name with no mapping gives an empty string rather than null.
            return mConfigAgents.TryGetValue(name, out agent) ? agent : string.Empty;
        }

        public void RemoveInterface(string persistentId) { mInterfaces.Remove(persistentId); }

        public void RemoveDevice(string persistentId) { mDevices.Remove(persistentId); }

        public void RemoveAlias(string persistentId) { mAliases.Remove(persistentId); }

        /// <summary>
        /// The All methods return copies of the keys or values, so the caller can remove entries
        /// while enumerating the result.
        /// </summary>
        public IEnumerable<InterfaceDataRecord> AllInterfaces() { return mInterfaces.Values.ToList(); }

        public IEnumerable<DeviceDataRecord> AllDevices() { return mDevices.Values.ToList(); }

        public IEnumerable<AliasDataRecord> AllAliases() { return mAliases.Values.ToList(); }

        public IEnumerable<string> AllInterfaceIds() { return mInterfaces.Keys.ToList(); }

        public IEnumerable<string> AllDeviceIds() { return mDevices.Keys.ToList(); }

        public IEnumerable<string> AllAliasIds() { return mAliases.Keys.ToList(); }

        public IEnumerable<string> AllConfigMapKeys() { return mConfigAgents.Keys.ToList(); }

        /// <summary>
        /// Counts the driver-to-agent mappings only.
        /// </summary>
        public int NumberMappings { get { return mConfigAgents.Count; } }
    }

    /// <summary>
    /// Record property names of devices.
    /// </summary>
    public static class Device
    {
        public static class Property
        {
            public const string StaticallyDefined = "StaticallyDefined";
        }
    }

    /// <summary>
    /// A raw row of the configuration table: key, type and properties.
    /// </summary>
    public sealed class DataAccessElement
    {
        public DataAccessElement(string key)
        {
            // Unlike ConfigDataRecord, the key is kept as given, even if null, and cannot change
            // afterwards.
            Key = key;
        }

        public string Key { get; }

        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// A new row starts with an empty case-insensitive property bag; an assigned dictionary
        /// keeps its own comparer.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A name/value row of the non-config tables.
    /// </summary>
    public sealed class NameValueElement
    {
        public NameValueElement(string name, string value)
        {
            Name = name;
            // The name is fixed at construction; only Value can change afterwards.
            Value = value;
        }

        public string Name { get; }

        public string Value { get; set; }
    }
}
