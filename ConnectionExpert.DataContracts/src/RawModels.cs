/*
 * Plain data contracts exchanged with the server: change snapshots of instruments and of IO
 * Monitor's view, interfaces, aliases, installed drivers and front panels, downloadable drivers,
 * device types that can be added by hand, remote IO servers, acknowledgement codes, polled
 * operation sessions and version-update state. Collection properties start as empty lists so a new
 * object can be filled without null checks. The few methods only copy or guard state: the two
 * Clone methods and GetAllInstruments hand out copies, AddInstrument appends, and OperationSession
 * derives IsValid from its Id.
 */
using System;
using System.Collections.Generic;

namespace ConnectionExpert.DataContracts
{
    /// <summary>Instruments that changed, as published on "InstrumentsChanges".</summary>
    public class RawSnapshot
    {
        public List<RawInstrumentModel> Instruments { get; set; } = new List<RawInstrumentModel>();

        public DateTime Timestamp { get; set; }
    }

    public class RawInterfaceModel
    {
        public string AgentName { get; set; }

        public string PersistentId { get; set; }

        public string VisaAddress { get; set; }
    }

    public class RawAliasModel
    {
        /// <summary>
        /// With a two-argument constructor declared, C# gives no implicit parameterless one, so
        /// this one is kept for object initializers and for serializers that create an empty
        /// instance first.
        /// </summary>
        public RawAliasModel()
        {
        }

        public RawAliasModel(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; set; }

        public string Address { get; set; }
    }

    /// <summary>VISA alias as the server stores it.</summary>
    public class ModelVisaAlias
    {
        public string Name { get; set; }

        public string VisaTarget { get; set; }

        public string SiclTarget { get; set; }
    }

    /// <summary>An installed instrument driver.</summary>
    public class RawDriverModel
    {
        public string ModelNumber { get; set; }

        public string Version { get; set; }

        public string Path { get; set; }

        public string Description { get; set; }

        public string ProgId { get; set; }

        public bool Is64Bit { get; set; }

        public string Type { get; set; }
    }

    /// <summary>An installed soft front panel.</summary>
    public class RawSfpModel
    {
        public string ProgId { get; set; }

        public string Manufacturer { get; set; }

        public string ModelNumber { get; set; }

        public string Description { get; set; }

        public string Version { get; set; }

        public string Path { get; set; }

        public string ExecutableName { get; set; }

        public string InvocationParametersTemplate { get; set; }

        public string Label { get; set; }

        public string ToolTip { get; set; }

        public bool IsSfp { get; set; }

        public bool ShowInCE { get; set; }

        /// <summary>Address the front panel is started for.</summary>
        public string Address { get; set; }

        public RawSfpModel Clone()
        {
            // MemberwiseClone makes a shallow copy, but every member is a string or a bool, so the
            // copy can be changed without touching the original, for example to set a different
            // Address.
            return (RawSfpModel)MemberwiseClone();
        }
    }

    /// <summary>Drivers that can be downloaded, per instrument model.</summary>
    public class DriverDownloadModel
    {
        public List<InstrumentDriverDescriptor> Instruments { get; set; } = new List<InstrumentDriverDescriptor>();

        public void AddInstrument(InstrumentDriverDescriptor descriptor)
        {
            // No null or duplicate check: adding the same descriptor twice lists it twice.
            Instruments.Add(descriptor);
        }

        public IList<InstrumentDriverDescriptor> GetAllInstruments()
        {
            // Returns a new list, so callers can add or remove without changing Instruments,
            // though the descriptors themselves are shared.
            return new List<InstrumentDriverDescriptor>(Instruments);
        }
    }

    public class InstrumentDriverDescriptor
    {
        public string InstrumentName { get; set; }

        public DriverDownloadMetadata Driver { get; set; }
    }

    public class DriverDownloadMetadata
    {
        public string Id { get; set; }

        public string Version { get; set; }

        public string Type { get; set; }

        public string Url { get; set; }

        public string Description { get; set; }

        public string SupportedInstrumentModels { get; set; }
    }

    /// <summary>Product information of an instrument model.</summary>
    public class InstrumentDescriptor
    {
        public string Class { get; set; }

        public string ProductPageUrl { get; set; }

        public string FullImageUrl { get; set; }

        /// <summary>
        /// Kept as strings here, unlike RawInstrumentModel's long ImageTimeStamp and int
        /// ImageWidth, so copying between the two needs parsing.
        /// </summary>
        public string ImageTimeStamp { get; set; }

        public string ImageWidth { get; set; }
    }

    /// <summary>Instrument or interface as IO Monitor sees it.</summary>
    public class RawIOMInstrumentModel
    {
        public string AgentName { get; set; }

        public string ModelName { get; set; }

        public bool IsInterface { get; set; }

        public List<RawIOMInstrAddressModel> Addresses { get; set; } = new List<RawIOMInstrAddressModel>();
    }

    public class RawIOMInstrAddressModel
    {
        public string VisaAddress { get; set; }

        public string SiclAddress { get; set; }

        public bool IsInMyInstruments { get; set; }
    }

    public class RawIOMInstrumentsSnapshot
    {
        public List<RawIOMInstrumentModel> Instruments { get; set; } = new List<RawIOMInstrumentModel>();

        public DateTime Timestamp { get; set; }
    }

    /// <summary>A device type the server can add or edit by hand.</summary>
    public class DeviceModel : ICloneable
    {
        public string DeviceName { get; set; }

        public string AgentName { get; set; }

        public bool IsSdi { get; set; }

        public bool IsRemote { get; set; }

        public bool IsInstrument { get; set; }

        public bool IsInterface { get; set; }

        public string ParentVisaName { get; set; }

        public object Clone()
        {
            // Another shallow copy; it can be changed independently because all members are
            // strings and bools, and the caller casts the object result back to DeviceModel.
            return MemberwiseClone();
        }
    }

    public class UsedInterfaceIdModel
    {
        public List<string> VisaIds { get; set; } = new List<string>();

        public List<string> SiclIds { get; set; } = new List<string>();
    }

    /// <summary>A remote IO server found on the network.</summary>
    public class RemoteInterfaceModel
    {
        public string Hostname { get; set; }

        public string IpAddress { get; set; }

        public string RemoteName { get; set; }

        public string StatusMessage { get; set; }
    }

    /// <summary>Codes the server publishes when it acknowledges a request.</summary>
    public class AcknowledgementModel
    {
        public string AckRequestId { get; set; }

        public string AckSuccessCode { get; set; }

        public string AckFailureCode { get; set; }

        public string AckIndeterminateCode { get; set; }
    }

    /// <summary>A long-running server operation the client polls.</summary>
    public class OperationSession
    {
        /// <summary>
        /// A session made this way has an empty Guid, so IsValid is false until Id is set.
        /// </summary>
        public OperationSession()
        {
        }

        public OperationSession(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; set; }

        public bool IsValid
        {
            // Example: new OperationSession(Guid.NewGuid()).IsValid is true, while new
            // OperationSession(Guid.Empty).IsValid is false.
            get { return Id != Guid.Empty; }
        }

        public bool IsFinished { get; set; }

        public string Status { get; set; }
    }

    public class VersionUpdateModel
    {
        public bool IsNewDorbelioVersionAvailable { get; set; }

        public string InstalledDorbelioVersion { get; set; }

        public string AvailableDorbelioVersion { get; set; }

        public string AvailableDorbelioVersionDownloadUrl { get; set; }

        public string AvailableDorbelioVersionReadmeUrl { get; set; }

        public bool SkipVersion { get; set; }

        public bool SuppressChecks { get; set; }

        public bool DisableChecks { get; set; }
    }
}
