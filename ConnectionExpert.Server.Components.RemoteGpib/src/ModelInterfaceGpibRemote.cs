/*
 * Describes a GPIB interface reached over the network through a TCPIP parent interface, as an
 * element of the connection model. The constructor takes the agent name, driver name and export
 * default from IoAgentModuleGpibRemote and fills the remaining settings from private constants and
 * AgentKeys defaults. IsEquivalent decides identity by PersistentId alone, while IsSameState also
 * compares the base state and the listed network, device and Keysight488 settings. Clone builds a
 * default instance and then overwrites it through CopyDataTo, which copies base data before the
 * GPIB-specific fields.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.RemoteGpib
{
    public class ModelInterfaceGpibRemote : ModelInterface
    {
        public ModelInterfaceGpibRemote()
        {
            // These three values come from the agent module, so the model carries the same agent
            // id that RemoteGpibServerComponent registers the agent under and that
            // RemoteGpibInstrumentInfoUpdater filters on.
            AgentName = IoAgentModuleGpibRemote.GetAgentId();
            TulipDriverName = IoAgentModuleGpibRemote.GetTulipDriverName();
            Exported = IoAgentModuleGpibRemote.GetEnableExportDefault();

            IsRemoteInterface = true;

            // The local identifiers default to VISA "GPIB2", SICL "gpib2" and logical unit "10".
            VisaInterfaceId = VisaInterfaceId_Default;
            SiclInterfaceId = SiclInterfaceId_Default;
            LogicalUnit = LogicalUnit_Default;

            // Hostname starts empty, and the remote board defaults to "gpib0" reached through the
            // "TCPIP0" interface, which RequiredParentInterfaceId then reports as the parent.
            Hostname = Hostname_Default;
            LANName = LANName_Default;
            LocalLANName = LocalLANName_Default;
            RemoteSiclIntf = RemoteSiclIntf_Default;
            TcpipInterfaceId = TcpipInterfaceId_Default;

            // Devices are discovered automatically but are not auto-identified or polled, with
            // room for 30 devices.
            DeviceAutoIdentify = false;
            AutoDiscoverDevices = true;
            AutoPollForDevices = false;
            DeviceCapacity = deviceCapacity_Default;

            // AUTOPOLL and EOT start on, the EOS character is 0 with EOS on read and write off,
            // and the poll time, timing and timeout take their string defaults from AgentKeys.
            Keysight488AUTOPOLL = true;
            Keysight488EOSChar = 0;
            Keysight488EOSrd = false;
            Keysight488EOSwrt = false;
            Keysight488EOT = true;
            Keysight488SRE = false;
            Keysight488PPollTime = AgentKeys.Keysight488PPollTime_default;
            Keysight488Timing = AgentKeys.Keysight488Timing_default;
            Keysight488TMO = AgentKeys.Keysight488TMO_default;
        }

        // GPIB Interface Properties
        public string Hostname
        {
            get;
            set;
        }

        public string LANName
        {
            get;
            set;
        }

        public string LocalLANName
        {
            get;
            set;
        }

        public string RemoteSiclIntf
        {
            get;
            set;
        }

        public string TcpipInterfaceId
        {
            get;
            set;
        }

        public bool DeviceAutoIdentify
        {
            get;
            set;
        }

        /// <summary>
        /// The constructor never sets this, so it starts as false.
        /// </summary>
        public bool DeviceStaticallyDefined
        {
            get;
            set;
        }

        public bool Keysight488AUTOPOLL
        {
            get;
            set;
        }

        /// <summary>
        /// This is a read-only view of the base MainBoardNumber, so it is neither copied nor
        /// compared on its own here.
        /// </summary>
        public int Keysight488BoardNumber
        {
            get { return MainBoardNumber; }
        }

        public int Keysight488EOSChar
        {
            get;
            set;
        }

        public bool Keysight488EOSrd
        {
            get;
            set;
        }

        public bool Keysight488EOSwrt
        {
            get;
            set;
        }

        public bool Keysight488EOT
        {
            get;
            set;
        }

        public string Keysight488PPollTime
        {
            get;
            set;
        }

        public bool Keysight488SRE
        {
            get;
            set;
        }

        public string Keysight488Timing
        {
            get;
            set;
        }

        public string Keysight488TMO
        {
            get;
            set;
        }

        public override VisaInterfaceType VisaInterfaceType
        {
            get { return VisaInterfaceType.Remote_GPIB; }
        }

        /// <summary>
        /// Follows TcpipInterfaceId, so with default settings this returns "TCPIP0".
        /// </summary>
        public override string RequiredParentInterfaceId
        {
            get { return TcpipInterfaceId; }
        }

        /// <summary>
        /// Identity ignores every setting: two remote GPIB elements with the same PersistentId are
        /// equivalent even if their hosts differ, and null or another element type gives false.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            var equiv = element as ModelInterfaceGpibRemote;
            return (equiv != null && PersistentId == equiv.PersistentId);
        }

        public override bool IsSameState(ModelElement element)
        {
            // The base comparison runs first and both results must be true; strings are compared
            // by value, so two null strings also count as equal.
            bool parentclassState = base.IsSameState(element);
            var equiv = element as ModelInterfaceGpibRemote;
            bool childclassState = (equiv != null
                                    && Hostname == equiv.Hostname
                                    && LANName == equiv.LANName
                                    && LocalLANName == equiv.LocalLANName
                                    && RemoteSiclIntf == equiv.RemoteSiclIntf
                                    && TcpipInterfaceId == equiv.TcpipInterfaceId
                                    && DeviceCapacity == equiv.DeviceCapacity
                                    && DeviceAutoIdentify == equiv.DeviceAutoIdentify
                                    && DeviceStaticallyDefined == equiv.DeviceStaticallyDefined
                                    && Keysight488AUTOPOLL == equiv.Keysight488AUTOPOLL
                                    && Keysight488EOSChar == equiv.Keysight488EOSChar
                                    && Keysight488EOSrd == equiv.Keysight488EOSrd
                                    && Keysight488EOSwrt == equiv.Keysight488EOSwrt
                                    && Keysight488EOT == equiv.Keysight488EOT
                                    && Keysight488PPollTime == equiv.Keysight488PPollTime
                                    && Keysight488SRE == equiv.Keysight488SRE
                                    && Keysight488Timing == equiv.Keysight488Timing
                                    && Keysight488TMO == equiv.Keysight488TMO);
            return (parentclassState && childclassState);
        }

        public override ModelElement Clone()
        {
            // The new instance starts with constructor defaults, and any field CopyDataTo does not
            // assign keeps that default.
            var element = new ModelInterfaceGpibRemote();
            CopyDataTo(element);
            return element;
        }

        protected override void CopyDataTo(ModelElement element)
        {
            // Base data is copied before the type check, so a target of another type still
            // receives the base fields and nothing more.
            base.CopyDataTo(element);
            var data = element as ModelInterfaceGpibRemote;
            if (null == data)
            {
                return;
            }

            // string.Copy throws ArgumentNullException on a null argument, so these five strings
            // must be non-null before cloning; the constructor sets all five to non-null defaults.
            data.Hostname = string.Copy(Hostname);
            data.LANName = string.Copy(LANName);
            data.LocalLANName = string.Copy(LocalLANName);
            data.RemoteSiclIntf = string.Copy(RemoteSiclIntf);
            data.TcpipInterfaceId = string.Copy(TcpipInterfaceId);
            data.DeviceAutoIdentify = DeviceAutoIdentify;
            data.DeviceStaticallyDefined = DeviceStaticallyDefined;
            data.Keysight488AUTOPOLL = Keysight488AUTOPOLL;
            data.Keysight488EOSChar = Keysight488EOSChar;
            data.Keysight488EOSrd = Keysight488EOSrd;
            data.Keysight488EOSwrt = Keysight488EOSwrt;
            data.Keysight488EOT = Keysight488EOT;
            data.Keysight488PPollTime = Keysight488PPollTime;
            data.Keysight488SRE = Keysight488SRE;
            data.Keysight488Timing = Keysight488Timing;
            data.Keysight488TMO = Keysight488TMO;
        }

        private const string Hostname_Default = "";
        private const string LANName_Default = "lan";
        private const string LocalLANName_Default = "lan";
        private const string RemoteSiclIntf_Default = "gpib0";
        private const string TcpipInterfaceId_Default = "TCPIP0";
        private const string VisaInterfaceId_Default = "GPIB2";
        private const string SiclInterfaceId_Default = "gpib2";
        private const string LogicalUnit_Default = "10";
        private const int deviceCapacity_Default = 30;
    }
}
