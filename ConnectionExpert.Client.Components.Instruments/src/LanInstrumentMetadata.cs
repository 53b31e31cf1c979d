/*
 * LAN instrument metadata that can clone itself for a chosen TCP/IP protocol. GenerateByProtocol
 * copies the common instrument fields along with the adapter index, IP address and host name, and
 * assigns a fresh PersistentId. It then sets the port and remote name from the protocol string,
 * while the details source is not carried over.
 */
using ConnectionExpert.Client.InstrumentShared;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class LanInstrumentMetadata : InstrumentMetadata
    {
        /// <summary>
        /// Port and remote-name constants used by GenerateByProtocol. The HiSLIP branch uses both,
        /// the VXI-11 branch uses only the remote name, and the socket branch uses only the port.
        /// </summary>
        private const string HislipRemoteName = "hislip0";
        private const string Vxi11RemoteName = "inst0";
        private const int SocketPortNumber = 5025;
        private const int HislipPortNumber = 4880;

        public string VisaInterfaceId { get; set; }

        public int TcpipAdapterIndex { get; set; }

        public string TcpipIpAddressString { get; set; }

        public string TcpipHostName { get; set; }

        public string TcpipDetailsSource { get; set; }

        public string TcpipProtocol { get; set; }

        public int TcpipPort { get; set; }

        public string TcpipRemoteName { get; set; }

        public LanInstrumentMetadata GenerateByProtocol(string protocol)
        {
            var newInstrument = new LanInstrumentMetadata();

            newInstrument.RecordType = this.RecordType;
            // A new GUID is made on each call, so a generated copy does not share its id with the
            // source or with other copies.
            newInstrument.PersistentId = System.Guid.NewGuid().ToString();
            newInstrument.AgentName = this.AgentName;
            newInstrument.ParentHashKey = this.ParentHashKey;
            newInstrument.Hidden = this.Hidden;
            newInstrument.Discoverable = this.Discoverable;
            newInstrument.Disabled = this.Disabled;
            newInstrument.Description = this.Description;
            newInstrument.StaticallyDefined = this.StaticallyDefined;
            newInstrument.VisaAddress = this.VisaAddress;
            newInstrument.SiclAddress = this.SiclAddress;
            newInstrument.VisaInterfaceId = this.VisaInterfaceId;
            newInstrument.Manufacturer = this.Manufacturer;
            newInstrument.Model = this.Model;
            newInstrument.SerialNumber = this.SerialNumber;
            newInstrument.Firmware = this.Firmware;
            newInstrument.AutoIdentify = this.AutoIdentify;
            newInstrument.InstrumentKey = this.InstrumentKey;
            newInstrument.FavoriteConnection = this.FavoriteConnection;
            
            // TCP/IP
            newInstrument.TcpipAdapterIndex = this.TcpipAdapterIndex;
            newInstrument.TcpipIpAddressString = this.TcpipIpAddressString;
            newInstrument.TcpipHostName = this.TcpipHostName;

            // The comparison below is exact and case-sensitive. "HISlip" gives port 4880 and
            // remote name hislip0. "Vxi11" gives remote name inst0 and leaves TcpipPort at 0. Any
            // other value, including "hislip" or null, is treated as sockets, with port 5025 and
            // no remote name.
            newInstrument.TcpipProtocol = protocol;

            if (newInstrument.TcpipProtocol == "HISlip")
            {
                newInstrument.TcpipPort = HislipPortNumber;
                newInstrument.TcpipRemoteName = HislipRemoteName;
            }
            else if (newInstrument.TcpipProtocol == "Vxi11")
            {
                newInstrument.TcpipRemoteName = Vxi11RemoteName;
            }
            else // Sockets
            {
                newInstrument.TcpipPort = SocketPortNumber;
            }            

            return newInstrument;
        }
    }
}
