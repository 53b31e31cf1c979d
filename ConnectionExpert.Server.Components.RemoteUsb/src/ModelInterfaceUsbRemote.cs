// The remote USB interface element (a USB interface of another host reached as lan[host]:usbN).
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.RemoteUsb
{
    /// <summary>
    /// Equivalence rests on PersistentId alone. IsSameState then compares the host and naming
    /// fields, so a renamed host shows up as a state change of the same interface.
    /// </summary>
    public class ModelInterfaceUsbRemote : ModelInterface
    {
        private const string Hostname_Default = "";
        private const string LANName_Default = "lan";
        private const string LocalLANName_Default = "lan";
        private const string RemoteSiclIntf_Default = "usb0";
        private const string TcpipInterfaceId_Default = "TCPIP0";
        private const string VisaInterfaceId_Default = "USB1";
        /// <summary>
        /// The largest number of devices the interface holds by default.
        /// </summary>
        private const int deviceCapacity_Default = 255;

        public ModelInterfaceUsbRemote()
        {
            AgentName = IoAgentModuleUsbRemote.GetAgentId();
            TulipDriverName = IoAgentModuleUsbRemote.GetTulipDriverName();
            Exported = IoAgentModuleUsbRemote.GetEnableExportDefault();
            IsRemoteInterface = true;
            // The defaults address the remote host's usb0 through the local "lan" interface under
            // TCPIP0.
            VisaInterfaceId = VisaInterfaceId_Default;
            Hostname = Hostname_Default;
            LANName = LANName_Default;
            LocalLANName = LocalLANName_Default;
            RemoteSiclIntf = RemoteSiclIntf_Default;
            TcpipInterfaceId = TcpipInterfaceId_Default;
            AutoDiscoverDevices = true;
            AutoPollForDevices = false;
            DeviceCapacity = deviceCapacity_Default;
        }

        public string Hostname { get; set; }

        public string LANName { get; set; }

        public string LocalLANName { get; set; }

        public string RemoteSiclIntf { get; set; }

        public string TcpipInterfaceId { get; set; }

        public override VisaInterfaceType VisaInterfaceType
        {
            get { return VisaInterfaceType.Usb; }
        }

        /// <summary>
        /// The parent that this interface needs follows TcpipInterfaceId, so changing that field
        /// moves the required parent.
        /// </summary>
        public override string RequiredParentInterfaceId
        {
            get { return TcpipInterfaceId; }
        }

        /// <summary>
        /// Two elements with the same PersistentId are the same interface, even when their hosts or
        /// names differ.
        /// </summary>
        public override bool IsEquivalent(ModelElement element)
        {
            var usb = element as ModelInterfaceUsbRemote;
            return usb != null && PersistentId == usb.PersistentId;
        }

        /// <summary>
        /// The base state check must agree too. Any field added here should also be copied in
        /// CopyDataTo, or clones will compare as changed.
        /// </summary>
        public override bool IsSameState(ModelElement element)
        {
            var sameState = base.IsSameState(element);
            var usb = element as ModelInterfaceUsbRemote;
            var same = usb != null && IsEquivalent(element)
                       && Hostname == usb.Hostname
                       && LANName == usb.LANName
                       && LocalLANName == usb.LocalLANName
                       && RemoteSiclIntf == usb.RemoteSiclIntf
                       && TcpipInterfaceId == usb.TcpipInterfaceId;
            return sameState && same;
        }

        public override ModelElement Clone()
        {
            var element = new ModelInterfaceUsbRemote();
            CopyDataTo(element);
            return element;
        }

        /// <summary>
        /// Clone depends on this method, so all five string fields must be copied. A target of
        /// another type gets only the base data.
        /// </summary>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            var usb = element as ModelInterfaceUsbRemote;
            if (usb == null)
            {
                return;
            }

            usb.Hostname = Hostname;
            usb.LANName = LANName;
            usb.LocalLANName = LocalLANName;
            usb.RemoteSiclIntf = RemoteSiclIntf;
            usb.TcpipInterfaceId = TcpipInterfaceId;
        }
    }
}
