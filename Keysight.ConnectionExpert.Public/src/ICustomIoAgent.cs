using System.Collections.Generic;

namespace Keysight.ConnectionExpert.Public
{
    /// <summary>
    /// A custom io-agent: the server creates it with its parameterless constructor, hands it the model
    /// access, and reads and writes its devices through its configuration accessor.
    /// </summary>
    public interface ICustomIoAgent
    {
        /// <summary>Agent name under which the server registers the agent, its interface and devices.</summary>
        string AgentId { get; }

        /// <summary>The agent's device configuration.</summary>
        ICustomConfig ConfigAccessor { get; }

        /// <summary>Makes a device of this agent from stored name/value properties.</summary>
        ICustomDevice CreateDevice(Dictionary<string, string> rawProperties);

        /// <summary>Checks that the device can be reached; on false, failureReason says why.</summary>
        bool VerifyDevice(ICustomDevice device, out string failureReason);

        /// <summary>Hands the agent read access to the server's instrument model.</summary>
        void InitializeModelAccess(ICustomRestrictedModelAccess modelAccess);
    }

    /// <summary>
    /// Implemented by an agent whose devices the user can add and edit by hand.
    /// </summary>
    public interface ICustomManuallyAdd
    {
        /// <summary>Names of the device views the user can add.</summary>
        List<string> GetManuallyAddableViewNames();

        /// <summary>A new device with default settings for the given view.</summary>
        ICustomDevice GetDefaultDevice(string viewName);

        /// <summary>The devices the user can edit.</summary>
        List<ICustomDevice> GetManuallyEditableDevices();
    }

    /// <summary>
    /// The custom agent's own device configuration.
    /// </summary>
    public interface ICustomConfig
    {
        /// <summary>Opens the configuration; returns an empty string on success, else the error text.</summary>
        string Initialize();

        void Uninitialize();

        /// <summary>The configured devices.</summary>
        List<ICustomDevice> GetAvailableDevices();

        /// <summary>True when the configuration changed and the server should discover again.</summary>
        bool NeedSynchronization { get; }

        void AddOrUpdateDevice(ICustomDevice device);

        void DeleteDevice(ICustomDevice device);
    }

    /// <summary>
    /// A device of a custom agent.
    /// </summary>
    public interface ICustomDevice
    {
        /// <summary>Unique id of the device; the server uses it as the device's address.</summary>
        string DeviceId { get; }

        string ViewName { get; }

        string Manufacturer { get; }

        string ModelNumber { get; }

        string FirmwareRevision { get; }

        string SoftFrontPanelPath { get; }

        string SoftFrontPanelArguments { get; }

        /// <summary>The device's settings as name/value pairs, stored with the device.</summary>
        Dictionary<string, string> RawProperties { get; set; }

        ICustomDevice MakeCopy();

        /// <summary>True when both stand for the same device.</summary>
        bool IsEquivalent(ICustomDevice device);

        /// <summary>True when both hold the same settings.</summary>
        bool ISameState(ICustomDevice device);
    }
}
