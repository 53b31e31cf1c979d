/*
 * Plain property containers that extend InstrumentMetadata with per-interface settings, plus a
 * model carrying the fields used to look up an interface; none of them holds logic. The serial
 * type maps its port settings to fixed JSON names through Json.NET attributes, while its other
 * properties serialize under their own names. The PXI and USB types add nothing to the base.
 */
using ConnectionExpert.Client.InstrumentShared;
using System.Collections.Generic;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class GpibInstrumentMetadata : InstrumentMetadata
    {
        public int BusAddr { get; set; }

        public int Agilent488BoardNumber { get; set; }

        public bool Agilent488AUTOPOLL { get; set; }

        public int Agilent488EOSChar { get; set; }

        public bool Agilent488EOSrd { get; set; }

        public bool Agilent488EOSwrt { get; set; }

        public bool Agilent488EOT { get; set; }

        public bool Agilent488SRE { get; set; }

        public bool LockedByInstrument { get; set; }

        public bool SysCtl { get; set; }

        public string Agilent488PPollTime { get; set; }

        public string Agilent488Timing { get; set; }

        public string Agilent488TMO { get; set; }

        public string GpibChosenInterface { get; set; }

        public string GpibParentVisaInterfaceId { get; set; }

        /// <summary>
        /// The primary and secondary addresses are strings here, although BusAddr is an int.
        /// </summary>
        public string PrimaryAddress { get; set; }

        public string SecondaryAddress { get; set; }

        public string PNPmodel { get; set; }

        public string PNPsecId { get; set; }

        public string PNPprefix { get; set; }

        public string PNPsn { get; set; }

        public string PNPvid { get; set; }

        public string InterfaceSerialNumber { get; set; }

        public string InterfaceModelNumber { get; set; }

        /// <summary>
        /// A list of integer lists, whereas the serial type below keeps a property of the same name
        /// as a single string.
        /// </summary>
        public List<List<int>> UsedAddressesOnThisInterface { get; set; }

        public List<string> GpibAvailableInterfaces { get; set; }
    }

    public class PxiInterfaceMetadata : InstrumentMetadata
    {
    }

    public class SerialInterfaceMetadata : InstrumentMetadata
    {
        public string UsedAddressesOnThisInterface { get; set; }

        // The port's settings under the names the serial agent gives and reads them by.
        [Newtonsoft.Json.JsonProperty("AsrlPortNumber")]
        public string PortNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("AsrlBaudRate")]
        public string BaudRate { get; set; }

        [Newtonsoft.Json.JsonProperty("AsrlDataSize")]
        public string DataSize { get; set; }

        [Newtonsoft.Json.JsonProperty("AsrlHWFlowControl")]
        public string Flow { get; set; }

        [Newtonsoft.Json.JsonProperty("AsrlStopBits")]
        public string StopBits { get; set; }

        [Newtonsoft.Json.JsonProperty("AsrlParity")]
        public string Parity { get; set; }

        [Newtonsoft.Json.JsonProperty("AsrlSRQ")]
        public string SRQ { get; set; }

        /// <summary>
        /// No JsonProperty attribute, so Json.NET uses the property names as they are for this
        /// property and DeviceAutoIdentify.
        /// </summary>
        public bool DeviceStaticallyDefined { get; set; }

        public bool DeviceAutoIdentify { get; set; }
    }

    public class UsbInterfaceeMetadata : InstrumentMetadata
    {
    }

    /// <summary>
    /// Unlike the other types here it does not derive from InstrumentMetadata. Its four string
    /// fields are each null until set.
    /// </summary>
    public class InterfaceSearchModel
    {
        public string AgentName { get; set; }

        public string DeviceName { get; set; }

        public string Token { get; set; }

        public string TcpIpInterfaceId { get; set; }
    }
}
