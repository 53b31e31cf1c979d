/*
 * An instrument or interface as the server's manual add/edit calls describe it: a flat set of
 * named values (the agents' subclasses add their own) that converts back to metadata, the values
 * no property names included (the server needs them back, e.g. a LAN interface's "Interface").
 */
using System.Collections.Generic;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Internal;

namespace ConnectionExpert.Client.InstrumentShared
{
    public class InstrumentMetadata
    {
        public string PersistentId { get; set; }

        public string AgentName { get; set; }

        public string ParentHashKey { get; set; }

        public string RecordType { get; set; }

        public bool Hidden { get; set; }

        public bool Discoverable { get; set; }

        public bool Disabled { get; set; }

        public string Description { get; set; }

        public bool StaticallyDefined { get; set; }

        public bool AutoIdentify { get; set; }

        public string InstrumentKey { get; set; }

        public bool FavoriteConnection { get; set; }

        public string VisaAddress { get; set; }

        public string SiclAddress { get; set; }

        public string VisaName { get; set; }

        public string Name { get; set; }

        /// <summary>The logical unit; empty (0) for an interface whose LU the server gives when it adds it.</summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int LU { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string Firmware { get; set; }

        public string DeviceIdentifier { get; set; }

        public string Hostname { get; set; }

        public string TcpipInterfaceId { get; set; }

        public string RemoteSiclIntf { get; set; }

        public bool VisaAutoConfig { get; set; }

        public bool AutoPollForDevices { get; set; }

        public bool ExplicitUserAutoPollOverride { get; set; }

        [Newtonsoft.Json.JsonExtensionData]
        public IDictionary<string, object> OtherValues { get; set; }

        /// <summary>The model as the metadata the server's calls take.</summary>
        public IMetaDictionary ToMetadata()
        {
            return this.ToModel<MetaDictionary>();
        }
    }
}
