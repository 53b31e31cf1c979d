/*
 * Models a TCP/IP LAN interface that instruments sit under. It sets defaults for its connection
 * settings, normalizes LanProtocol to one of three names and reports the VisaInterfaceType TCPIP.
 * ModelDeviceTcpip reads its VisaInterfaceId and SiclInterfaceId to build device addresses.
 * IsEquivalent treats two interfaces as the same by MainBoardNumber, IsSameState detects changed
 * settings, and Clone and CopyDataTo copy exactly the settings that IsSameState compares.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using System.Collections.Generic;

namespace ConnectionExpert.Server.Components.LAN
{

    public class ModelInterfaceTcpip : ModelInterface
    {
        #region Defaults

        /// <summary>
        /// Starting values the constructor assigns; the protocol default goes through the
        /// LanProtocol setter like any other value.
        /// </summary>
        private static readonly int connectTimeout_Default = 5000;
        private static readonly int lanDelta_Default = 5;
        private static readonly int lanDeltaMs_Default = 5000;
        private static readonly int siclInfinity_Default = 120;
        private static readonly string lanProtocol_Default = "Automatic";
        private static readonly int busAddress_Default = 0;
        private static readonly bool logErrors_Default = true;
        private static readonly int sigio_Default = 0;
        private static readonly int slot_Default = 0;
        private static readonly bool tcpPortMapRequest_Default = true;

        #endregion
        
        private string _lanProtocol = string.Empty;

        /// <summary>
        /// Marks the interface for registry support and for auto-discovery without polling, then
        /// applies the defaults; Dependents starts as an empty list rather than null.
        /// </summary>
        public ModelInterfaceTcpip()   // Constructor
        {
            LegacyRegistrySupported = true;

            AgentName = "IoAgentTcpip";
            TulipDriverName = "iotlan";
            AutoDiscoverDevices = true;
            AutoPollForDevices = false;

            this.ConnectTimeoutMs = connectTimeout_Default;
            this.LanDelta = lanDelta_Default;
            this.LanDeltaMs = lanDeltaMs_Default;
            this.SiclInfinity = siclInfinity_Default;
            this.LanProtocol = lanProtocol_Default;
            this.BusAddress = busAddress_Default;
            this.LogErrors = logErrors_Default;
            this.Sigio = sigio_Default;
            this.Slot = slot_Default;
            this.TcpPortmapRequest = tcpPortMapRequest_Default;
            this.HasDependents = false;
            Dependents = new List<string>();
        }

        /// <summary>
        /// Neither compared by IsSameState nor copied by CopyDataTo.
        /// </summary>
        public bool IsRunningInterfaceAddEdit { get; set; }

        public int ConnectTimeoutMs { get; set; }

        public int LanDelta { get; set; }

        public int LanDeltaMs { get; set; }

        public int SiclInfinity { get; set; }

        public string LanProtocol
        {
            get { return _lanProtocol; }

            // Accepts either the names or the digit codes: "2" or "VXI-11" store "VXI-11", and "3"
            // or "SICL-LAN" store "SICL-LAN". Null, empty, "1" and any other text store
            // "Automatic", so after construction the getter always holds one of three names.
            // Matching is exact, so "vxi-11" becomes "Automatic".
            set 
            {
                if (!string.IsNullOrEmpty(value))
                {
                    switch (value)
                    {
                        case "VXI-11":
                        case "2":
                            _lanProtocol = "VXI-11";
                            break;
                        case "SICL-LAN":
                        case "3":
                            _lanProtocol = "SICL-LAN";
                            break;
                        case "Automatic":
                        case "1":
                        default:
                            _lanProtocol = "Automatic";
                            break;
                    }
                }
                else
                {
                    _lanProtocol = "Automatic";
                }
            }
        }

        public int BusAddress { get; set; }

        public bool LogErrors { get; set; }

        public int Sigio { get; set; }

        public int Slot { get; set; }

        public bool TcpPortmapRequest { get; set; }

        /// <summary>
        /// HasDependents and Dependents are not copied, so a clone gets false and an empty list
        /// from the constructor.
        /// </summary>
        public virtual bool HasDependents { get; set; }

        public virtual List<string> Dependents { get; set; }

        public override VisaInterfaceType VisaInterfaceType
        {
            get
            {
                return VisaInterfaceType.TCPIP;
            }
        }

        /// <summary>
        /// Identity is the board number only: two interfaces with different settings but the same
        /// MainBoardNumber are equivalent, and IsSameState is what tells their settings apart.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            var foundInterfaceTcpip = element as ModelInterfaceTcpip;

            return foundInterfaceTcpip != null
                && MainBoardNumber == foundInterfaceTcpip.MainBoardNumber;
        }

        public override bool IsSameState(ModelElement element)
        {
            var isSame = base.IsSameState(element);

            var interfaceElement = element as ModelInterfaceTcpip;

            // All ten settings must match; IsRunningInterfaceAddEdit, HasDependents and Dependents
            // are left out.
            var isLatest = interfaceElement != null
                           && ConnectTimeoutMs == interfaceElement.ConnectTimeoutMs
                           && LanDelta == interfaceElement.LanDelta
                           && LanDeltaMs == interfaceElement.LanDeltaMs
                           && SiclInfinity == interfaceElement.SiclInfinity
                           && LanProtocol == interfaceElement.LanProtocol
                           && BusAddress == interfaceElement.BusAddress
                           && LogErrors == interfaceElement.LogErrors
                           && Sigio == interfaceElement.Sigio
                           && Slot == interfaceElement.Slot
                           && TcpPortmapRequest == interfaceElement.TcpPortmapRequest;

            return isSame && isLatest;
        }

        public override ModelElement Clone()
        {
            var m = new ModelInterfaceTcpip();
            this.CopyDataTo(m);
            return m;
        }

        /// <summary>
        /// Base data is copied first, then the settings; a non-TCPIP target gets only the base
        /// data. LanProtocol passes through the setter again, which leaves an already normalized
        /// name unchanged.
        /// </summary>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            var interfaceElement = element as ModelInterfaceTcpip;
            
            if (interfaceElement == null)
                return;

            interfaceElement.ConnectTimeoutMs = this.ConnectTimeoutMs;
            interfaceElement.LanDelta = this.LanDelta;
            interfaceElement.LanDeltaMs = this.LanDeltaMs;
            interfaceElement.SiclInfinity = this.SiclInfinity;
            interfaceElement.LanProtocol = this.LanProtocol;
            interfaceElement.BusAddress = this.BusAddress;
            interfaceElement.LogErrors = this.LogErrors;
            interfaceElement.Sigio = this.Sigio;
            interfaceElement.Slot = this.Slot;
            interfaceElement.TcpPortmapRequest = this.TcpPortmapRequest;
        }
    }
}
