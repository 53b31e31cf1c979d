namespace Keysight.ConnectionExpert.Public
{
    /// <summary>
    /// The custom properties of the device being edited.
    /// </summary>
    public interface ICustomDeviceProperties
    {
        string GetCustomProperty(string name);

        /// <summary>Sets a property; makeDirty false leaves the dialog unmodified.</summary>
        void SetCustomProperty(string name, string value, bool makeDirty = true);

        /// <summary>Text the dialog shows to the user.</summary>
        string NotificationText { get; set; }
    }

    /// <summary>
    /// Read access to the client's instruments.
    /// </summary>
    public interface ICustomUiModelAccess
    {
        string[] InstrumentIds { get; }

        string[] GetInstrumentIdsofVisaType(string visaType);

        string FindInstrumentIdByVisaName(string visaName);

        ICustomUiInstrumentDetails GetDetails(string instrumentId);
    }

    /// <summary>
    /// One instrument as name/value properties.
    /// </summary>
    public interface ICustomUiInstrumentDetails
    {
        string Id { get; }

        string AgentName { get; }

        bool Contains(string name);

        string GetString(string name);

        int GetInt(string name);

        double GetDouble(string name);

        bool GetBool(string name);

        string[] GetNames();
    }
}
