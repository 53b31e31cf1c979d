using System;
using System.Collections.Generic;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>
    /// Stores instrument configuration (interfaces, devices, aliases); ConnectionExpert.Server.Components.DataStore implements it.
    /// </summary>
    public interface IConfigureDataStore
    {
        ConfigureData GetConfigData();
        void AddConfigData(ConfigureData elements);
        void UpdateConfigData(ConfigureData elements);
        void DeleteConfigElement(string persistentId);
        void RemoveTemporaryDevices();
    }

    /// <summary>
    /// Stores the non-configuration settings; ConnectionExpert.Server.Components.DataStore implements it.
    /// </summary>
    public interface INonconfigDataStore
    {
        NonconfigData GetNonconfigData();
        void SaveNonconfigData(NonconfigData elements);
    }

    /// <summary>
    /// Row-level access to the persisted data base; ConnectionExpert.Server.Components.DataStore's SQLitePersistedDataAccess implements it.
    /// </summary>
    public interface IPersistedDataAccess
    {
        object WriteSyncObject { get; }
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        List<DataAccessElement> GetConfigElements();
        void SaveOrUpdateConfigElement(DataAccessElement dataAccessElement, bool isAlias = false);
        void DeleteConfigElement(DataAccessElement dataAccessElement);
        void SaveNonConfigData(NonconfigData elements);
        List<NameValueElement> GetConfigAgentMap();
        void SaveOrUpdateConfigAgentMap(NameValueElement nameValueElement);
        void DeleteConfigAgentMap(NameValueElement nameValueElement);
        List<NameValueElement> GetDorbelioInfo();
        void SaveOrUpdateDorbelioInfo(NameValueElement nameValueElement);
        void DeleteDorbelioInfo(NameValueElement nameValueElement);
        List<NameValueElement> GetVisaInfo();
        void SaveOrUpdateVisaInfo(NameValueElement nameValueElement);
        void DeleteVisaInfo(NameValueElement nameValueElement);
        List<NameValueElement> GetTulipParamInfo();
        void SaveOrUpdateTulipParamInfo(NameValueElement nameValueElement);
        void DeleteTulipParamInfo(NameValueElement nameValueElement);
        List<NameValueElement> GetInstrumentFavorites();
        void SaveOrUpdateInstrumentFavorite(NameValueElement nameValueElement);
        void DeleteInstrumentFavorite(NameValueElement nameValueElement);
    }

    /// <summary>
    /// Access to one registry key.
    /// </summary>
    public interface IRegistryAccessor : IDisposable
    {
        IRegistryAccessor OpenSubkey(string name);
        IRegistryAccessor CreateSubKey(string name);
        string[] GetSubKeyNames();
        string[] GetValueNames();
        bool SubKeyExists(string name);
        object GetValueObject(string name);
        string GetValue(string name, string defaultValue);
        int GetValue(string name, int defaultValue);
        bool GetValue(string name, bool defaultValue);
        void SetValue(string name, string value);
        void SetValue(string name, int value);
        void DeleteValue(string name);
        void DeleteSubKeyTree(string name);
    }

    /// <summary>
    /// Watches a registry key and raises WatcherEvent when it changes.
    /// </summary>
    public interface IRegistryWatcher
    {
        string Path { get; set; }
        event EventHandler WatcherEvent;
        void Start();
        void Stop();
    }
}
