using System.Collections.Generic;

namespace Agilent.ACE2.Public
{
    /// <summary>
    /// A custom io-agent of the earlier contract (see Keysight.ConnectionExpert.Public.ICustomIoAgent).
    /// </summary>
    public interface ICustomIoAgent
    {
        string AgentId { get; }

        ICustomConfig ConfigAccessor { get; }

        ICustomDevice CreateDevice(Dictionary<string, string> rawProperties);

        /// <summary>Checks that the device can be reached; on false, failureReason says why.</summary>
        bool VerifyDevice(ICustomDevice device, ref string failureReason);

        void InitializeModelAccess(ICustomRestrictedModelAccess modelAccess);
    }

    /// <summary>
    /// Implemented by an agent whose devices the user can add and edit by hand.
    /// </summary>
    public interface ICustomManuallyAdd
    {
        List<string> GetManuallyAddableViewNames();

        ICustomDevice GetDefaultDevice(string viewName);

        IEnumerable<ICustomDevice> GetManuallyEditableDevices();
    }

    /// <summary>
    /// The custom agent's own device configuration.
    /// </summary>
    public interface ICustomConfig
    {
        /// <summary>Opens the configuration; returns an empty string on success, else the error text.</summary>
        string Initialize();

        void Uninitialize();

        IEnumerable<ICustomDevice> GetAvailableDevices();

        bool NeedSynchronization { get; }

        void AddOrUpdateDevice(ICustomDevice device);

        void DeleteDevice(ICustomDevice device);
    }

    /// <summary>
    /// A device of a custom agent.
    /// </summary>
    public interface ICustomDevice
    {
        string DeviceId { get; }

        string ViewName { get; }

        string Manufacturer { get; }

        string ModelNumber { get; }

        string FirmwareRevision { get; }

        string SoftFrontPanelPath { get; }

        string SoftFrontPanelArguments { get; }

        Dictionary<string, string> RawProperties { get; set; }

        ICustomDevice MakeCopy();

        bool IsEquivalent(ICustomDevice device);

        bool ISameState(ICustomDevice device);
    }

    /// <summary>
    /// Read access to the server's instrument model, handed to a custom agent.
    /// </summary>
    public interface ICustomRestrictedModelAccess
    {
        ICustomModelDataRecord[] GetDevices();

        ICustomModelDataRecord FindDataRecordById(string id);

        ICustomModelDataRecord FindDataRecordByVisaName(string visaName);

        ICustomDevice FindCustomDeviceByDeviceId(string deviceId);

        string GetVisaAddressByAliasName(string alias);
    }

    /// <summary>
    /// One element of the server's model as name/value properties.
    /// </summary>
    public interface ICustomModelDataRecord
    {
        string Key { get; }

        string AgentName { get; }

        string Manufacturer { get; }

        string ModelNumber { get; }

        string SerialNumber { get; }

        string GetString(string name);

        int GetInt(string name);

        double GetDouble(string name);

        bool GetBool(string name);

        bool Contains(string name);

        string[] GetNames();
    }
}
