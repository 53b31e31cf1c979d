namespace Keysight.ConnectionExpert.Public
{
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
