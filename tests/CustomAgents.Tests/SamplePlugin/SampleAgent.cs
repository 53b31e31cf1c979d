// Test plug-in: a third party's custom io-agent for "sample meters" reached on a numbered port. It keeps its
// configured meters in memory; the server reads them as its devices and writes the user's edits back.
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.ACE2.Public;

namespace SamplePlugin
{
    /// <summary>
    /// Keeps one SampleConfig for its lifetime; the verified devices, the default device numbering
    /// and the editable list all work on it.
    /// </summary>
    public class SampleAgent : ICustomIoAgent, ICustomManuallyAdd
    {
        public const string ViewName = "Sample meter";

        private readonly SampleConfig mConfig = new SampleConfig();

        public ICustomRestrictedModelAccess ModelAccess { get; private set; }

        public string AgentId => "SampleAgent";

        public ICustomConfig ConfigAccessor => mConfig;

        public ICustomDevice CreateDevice(Dictionary<string, string> rawProperties) => new SampleDevice(rawProperties);

        /// <summary>
        /// Expects a SampleDevice, since the cast throws for any other type; a port that parses as
        /// an integer above zero passes, so 5025 passes while 0 or "abc" fail with the meter's id
        /// in the reason.
        /// </summary>
        public bool VerifyDevice(ICustomDevice device, ref string failureReason)
        {
            int port;
            if (!int.TryParse(((SampleDevice)device).Port, out port) || port <= 0)
            {
                failureReason = $"Meter {device.DeviceId} has no valid port.";
                return false;
            }

            return true;
        }

        public void InitializeModelAccess(ICustomRestrictedModelAccess modelAccess) => ModelAccess = modelAccess;

        public List<string> GetManuallyAddableViewNames() => new List<string> { ViewName };

        /// <summary>
        /// Numbers the next meter from the count, so one configured meter gives METER2 on port 1;
        /// viewName is not consulted.
        /// </summary>
        public ICustomDevice GetDefaultDevice(string viewName) => new SampleDevice("METER" + (mConfig.Count + 1), "1");

        public IEnumerable<ICustomDevice> GetManuallyEditableDevices() => mConfig.GetAvailableDevices();
    }

    public class SampleConfig : ICustomConfig
    {
        /// <summary>
        /// Starts with METER1 on port 5025, the value the tests read before they edit it.
        /// </summary>
        private readonly List<SampleDevice> mDevices = new List<SampleDevice> { new SampleDevice("METER1", "5025") };

        public int Count => mDevices.Count;

        public bool NeedSynchronization { get; private set; }

        public string Initialize() => string.Empty;

        public void Uninitialize() { }

        /// <summary>
        /// Hands out copies, so a caller changing a returned device's RawProperties does not change
        /// the stored list.
        /// </summary>
        public IEnumerable<ICustomDevice> GetAvailableDevices() => mDevices.Select(d => d.MakeCopy()).ToList();

        public void AddOrUpdateDevice(ICustomDevice device)
        {
            // The device id acts as the key: any entry with that id is removed before the copy is
            // added, so an edit replaces a device instead of duplicating it.
            mDevices.RemoveAll(d => d.DeviceId == device.DeviceId);
            mDevices.Add((SampleDevice)device.MakeCopy());
            NeedSynchronization = true;
        }

        public void DeleteDevice(ICustomDevice device)
        {
            // The OR keeps the flag set once it is set, and it is only raised when something was
            // actually removed, so deleting an unknown id changes nothing.
            NeedSynchronization |= mDevices.RemoveAll(d => d.DeviceId == device.DeviceId) > 0;
        }
    }

    public class SampleDevice : ICustomDevice
    {
        private const string IdKey = "SDI.DeviceId", PortKey = "SDI.Port";

        public SampleDevice(string id, string port)
        {
            RawProperties = new Dictionary<string, string> { { IdKey, id }, { PortKey, port } };
        }

        /// <summary>
        /// A null dictionary or a missing key gives an empty string through Get, so the properties
        /// always hold both keys.
        /// </summary>
        public SampleDevice(Dictionary<string, string> raw)
            : this(Get(raw, IdKey), Get(raw, PortKey))
        {
        }

        public string DeviceId => RawProperties[IdKey];

        public string Port => RawProperties[PortKey];

        public string ViewName => SampleAgent.ViewName;

        public string Manufacturer => "Sample Instruments";

        public string ModelNumber => "SM-1";

        public string FirmwareRevision => "1.0";

        public string SoftFrontPanelPath => string.Empty;

        public string SoftFrontPanelArguments => string.Empty;

        public Dictionary<string, string> RawProperties { get; set; }

        public ICustomDevice MakeCopy() => new SampleDevice(DeviceId, Port);

        /// <summary>
        /// Equivalence is by device id only; ISameState also compares the port and casts the other
        /// device to SampleDevice.
        /// </summary>
        public bool IsEquivalent(ICustomDevice device) => device != null && device.DeviceId == DeviceId;

        public bool ISameState(ICustomDevice device) => IsEquivalent(device) && ((SampleDevice)device).Port == Port;

        private static string Get(Dictionary<string, string> raw, string key)
        {
            string value;
            return raw != null && raw.TryGetValue(key, out value) ? value : string.Empty;
        }
    }
}
