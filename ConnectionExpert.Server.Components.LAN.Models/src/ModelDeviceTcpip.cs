/*
 * Models one LAN instrument reached over TCP/IP and turns its address, host name, protocol, port
 * and remote name into VISA and SICL address strings. The strings are built lazily. VisaName and
 * SiclAddress build them from the current fields and the parent ModelInterfaceTcpip's interface
 * ids, then cache the result together with the parent it was built for. The setters of
 * IpAddressString, HostName, Protocol, Port and RemoteName empty those caches, so the next read
 * rebuilds them. Protocol holds an LxiMdnsServiceType name, and that enum's many spellings are
 * grouped into VXI-11, HiSLIP and socket families both for address building and for the location
 * comparison. IsEquivalent, IsSameState, Clone and CopyDataTo let the device model match, compare
 * and copy devices.
 */
using ConnectionExpert.Server.Framework;
using System;
using Keysight.GartaLin.Connectivity.MdnsBrowser;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.LAN
{
    public class ModelDeviceTcpip : ModelDevice, IFavoriteSettingDevice
    {
        /// <summary>
        /// Kept in the base property store under "MDNSVerified" rather than in a field, and
        /// CopyDataTo here does not copy it explicitly.
        /// </summary>
        public bool IsMdnsVerified
        {
            get
            { return GetProperty<bool>("MDNSVerified"); }
            set
            { SetProperty("MDNSVerified", value); }
        }

        /// <summary>
        /// Sentinel for AdapterIndex meaning no adapter is chosen; the constructor starts every
        /// device with it.
        /// </summary>
        private const int NoAdapterIndex = -1;

        /// <summary>
        /// Backing fields for the address parts; each setter that changes one also empties the
        /// cached VISA and SICL strings below.
        /// </summary>
        private string _ipAddress = String.Empty;
        private string _hostName = String.Empty;
        private string _protocol = String.Empty;
        private string _remoteName = String.Empty;
        private int    _port;
        private string _visaName = String.Empty;
        private string _siclAddress = String.Empty;
        /// <summary>
        /// Parent each cached string was built against; a different Parent object or an empty cache
        /// forces a rebuild.
        /// </summary>
        private ModelElement _visaNameParent;
        private ModelElement _siclAddressParent;

        /// <summary>
        /// String values that DetailsSource takes. All but DetailsSourceMdns are DetailsSourceEnum
        /// member names, and DetailsSourceVisaNameIdn and DetailsSourceSocketIdn both yield "Idn",
        /// so the two can't be told apart once stored.
        /// </summary>
        public static string DetailsSourceNone
        { get { return DetailsSourceEnum.Unknown.ToString(); } }

        public static string DetailsSourceLocalHislip
        { get { return DetailsSourceEnum.LocalHislipServer.ToString(); } }

        public static string DetailsSourceMdns
        { get { return "mDNS"; } } // not a DetailsSourceEnum name: verified as Unknown (LXI page, then *IDN?)

        public static string DetailsSourceLxiXml
        { get { return DetailsSourceEnum.DetailsIsLxi.ToString(); } }

        public static string DetailsSourceWebTitle
        { get { return DetailsSourceEnum.WebTitle.ToString(); } }

        public static string DetailsSourceVisaNameIdn
        { get { return DetailsSourceEnum.Idn.ToString(); } }

        public static string DetailsSourceSocketIdn
        { get { return DetailsSourceEnum.Idn.ToString(); } }

        public static string DetailsSourceDeviceIOConfig
        { get { return DetailsSourceEnum.Static.ToString(); } }

        public static string DetailsSourceSetupApi
        { get { return DetailsSourceEnum.ManualAdd.ToString(); } }

        /// <summary>
        /// Starts as a VXI-11 device with remote name inst0, port 0 and no adapter, so once an
        /// address and a parent are set its VISA address takes the ...::inst0::INSTR form.
        /// </summary>
        public ModelDeviceTcpip()
        {
            AgentName = "IoAgentTcpip";

            AdapterIndex = NoAdapterIndex;
            IpAddressString = String.Empty;
            HostName = String.Empty;
            DetailsSource = DetailsSourceNone;
            HostName = String.Empty;
            IpAddressString = String.Empty;
            // Protocol holds the enum member name, such as "VXI11", which BuildVisaAddress,
            // BuildSiclAddress and IsEquivalentLanLocation parse back.
            Protocol = LxiMdnsServiceType.VXI11.ToString();
            Port = 0;
            RemoteName = "inst0";
            this.FavoriteConnection = false;
            this.StaticallyDefined = false;
            WhatsHappening = WHATSHAPPENENUM.NONE;
        }
        public int AdapterIndex{get; set;}

        /// <summary>
        /// May carry a scope prefix ending in "@", and IPv6 text with or without brackets; the two
        /// builders split and re-bracket it.
        /// </summary>
        public string IpAddressString
        {
            get
            {
                return _ipAddress;
            }
            set
            {
                _ipAddress = value;
                ClearCachedProperties();
            }
        }

        public string HostName
        {
            get
            {
                return _hostName;
            }
            set
            {
                // Null is stored as empty, so the HostName.Equals calls in IsEquivalent and
                // IsSameState never see null.
                if (value == null)
                {
                    _hostName = string.Empty;
                }
                else
                {
                    _hostName = value;
                }
                ClearCachedProperties();
            }
        }

        public string DetailsSource
        {
            // Stored under "TcpipDetailsSource" and takes one of the DetailsSource* strings above.
            get { return GetString("TcpipDetailsSource"); }
            set { SetProperty("TcpipDetailsSource", value); }
        }

        /// <summary>
        /// Copied by CopyDataTo but not compared by IsSameState.
        /// </summary>
        public WHATSHAPPENENUM WhatsHappening { get; set; }

        public string Protocol
        {
            get
            {
                return _protocol;
            }
            set
            {
                _protocol = value;
                ClearCachedProperties();
            }
        }

        public int Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
                ClearCachedProperties();
            }
        }

        public string RemoteName
        {
            get
            {
                return _remoteName;
            }
            set
            {
                _remoteName = value;
                ClearCachedProperties();
            }
        }

        public string ServerID
        {
            get { return GetString("TcpipServerID"); }
            set { SetProperty("TcpipServerID", value); }
        }

        public string HardwareServerKey
        {
            get { return GetString("TcpipHardwareKey"); }
            set { SetProperty("TcpipHardwareKey", value); }
        }

        public string HardwareParentHashKey
        {
            get { return GetString("HardwareParentHashKey"); }
            set { SetProperty("HardwareParentHashKey", value); }
        }
        public bool IsAdvertiseAsDevice4HislipSoftware
        {
            get { return GetProperty<bool>("IsAdvertiseAsDevice"); }
            set { SetProperty("IsAdvertiseAsDevice", value); }
        }
        public override string VisaName
        {
            get
            {
                // An empty build result (unparseable protocol, no TCPIP parent, no address) leaves
                // the cache empty, so it is rebuilt on every read. Each fresh value is also
                // written to base.VisaName.
                if (!ReferenceEquals(_visaNameParent, Parent) || string.IsNullOrEmpty(_visaName))
                {
                    _visaName = BuildVisaAddress();
                    _visaNameParent = Parent;
                    base.VisaName = _visaName;
                }
                return _visaName;
            }
        }

        public override string SiclAddress
        {
            get
            {
                // Same caching rule as VisaName, keyed on its own parent field, but the result is
                // not written to any base property.
                if (!ReferenceEquals(_siclAddressParent, Parent) || string.IsNullOrEmpty(_siclAddress))
                {
                    _siclAddress = BuildSiclAddress();
                    _siclAddressParent = Parent;
                }

                return _siclAddress;
            }
        }

        /// <summary>
        /// Determines if device is already present in DeviceModel
        /// </summary>
        /// <param name="element"></param>
        /// <returns>true if values for properties IpAddress and RemoteName 
        /// and Protocol are same</returns>
        public override bool IsEquivalent(ModelElement element)
        {
            // The code requires the same LAN location, host names equal ignoring case under the
            // current culture, and the same ParentId; a non-TCPIP element never matches.
            ModelDeviceTcpip newElement = element as ModelDeviceTcpip;

            if (newElement == null)
                return false;

            else
                return IsEquivalentLanLocation(newElement) && newElement.HostName.Equals(this.HostName, StringComparison.CurrentCultureIgnoreCase) && newElement.ParentId == this.ParentId;
        }

        /// <summary>
        /// Determines if device is to be connected to the same address/port
        /// </summary>
        /// <param name="elementDevice"></param>
        /// <returns>true if values for properties IpAddress and RemoteName 
        /// and Protocol are same</returns>
        public bool IsEquivalentLanLocation(ModelDeviceTcpip elementDevice)
        {
            if (elementDevice == null)
                return false;

            // The raw IP and protocol strings must match first; only then does the protocol family
            // decide whether RemoteName, Port or both also count.
            bool result = elementDevice.IpAddressString == this.IpAddressString 
                && elementDevice.Protocol == this.Protocol;

            if (result)
            {
                LxiMdnsServiceType protocol = LxiMdnsServiceType.VXI11;

                // Enum.TryParse here is case-sensitive; a name outside LxiMdnsServiceType makes
                // the locations unequal even when both strings match.
                if (!Enum.TryParse(elementDevice.Protocol, out protocol))
                {
                    return false;
                }

                switch (protocol)
                {
                    // VXI-11:
                    case LxiMdnsServiceType.VXI11: case LxiMdnsServiceType.Vxi11: case LxiMdnsServiceType.IvI_Lxi_Vxi11: case LxiMdnsServiceType.VxiInst:
                        result = result
                            && elementDevice.RemoteName == this.RemoteName;
                        break;
                    // HiSLIP:
                    case LxiMdnsServiceType.HiSLIP: case LxiMdnsServiceType.LxiHislip: case LxiMdnsServiceType.HISlip: case LxiMdnsServiceType.HiSlip: case LxiMdnsServiceType.HISLIP: case LxiMdnsServiceType.IvI_Lxi_HiSlip: case LxiMdnsServiceType.IVICOMHiSLIP:
                        result = result
                            && (elementDevice.RemoteName == this.RemoteName) 
                            && (elementDevice.Port == this.Port);
                        break;
                    // Raw Physical (socket) & Telnet
                    case LxiMdnsServiceType.RawPhysical: case LxiMdnsServiceType.LxiSocket: case LxiMdnsServiceType.ScpiRaw: case LxiMdnsServiceType.Scpi: case LxiMdnsServiceType.IvI_Lxi_ScpiRaw: case LxiMdnsServiceType.SOCKET: case LxiMdnsServiceType.VisaSocket:
                    case LxiMdnsServiceType.Telnet:
                        result = result 
                            && (elementDevice.Port == this.Port);
                        break;
                    // Any other parsed protocol compares both RemoteName and Port.
                    default:
                        result = result 
                            && (elementDevice.RemoteName == this.RemoteName) 
                            && (elementDevice.Port == this.Port);
                        break;
                }
            }

            return result;
        }
        
        public override bool IsSameState(ModelElement element)
        {
            // Adds every TCPIP addressing and identification field to the base check. HostName is
            // compared case-sensitively here, unlike in IsEquivalent, so a change only in case
            // counts as a new state.
            bool isSame = base.IsSameState(element);
            bool isLatest = false;
            ModelDeviceTcpip newDeviceElement = element as ModelDeviceTcpip;
            if (newDeviceElement != null)
            {
                isLatest = (newDeviceElement.AutoIdentify == this.AutoIdentify)
                            && (newDeviceElement.AdapterIndex == this.AdapterIndex)
                            && (newDeviceElement.IpAddressString == this.IpAddressString)
                            && (newDeviceElement.HostName.Equals(this.HostName, StringComparison.InvariantCulture))
                            && (newDeviceElement.Protocol == this.Protocol)
                            && (newDeviceElement.Port == this.Port)
                            && (newDeviceElement.RemoteName == this.RemoteName)
                            && (newDeviceElement.DetailsSource == this.DetailsSource);
            }
            return isSame && isLatest;
        }

        public override ModelElement Clone()
        {
            var m = new ModelDeviceTcpip();
            this.CopyDataTo(m);
            return m;
        }

        /// <summary>
        /// Returns a clone with a fresh Guid-based PersistentId; every TCPIP field, ServerID and
        /// hardware keys included, carries over.
        /// </summary>
        public ModelElement CopyDetailsToNewDevice()
        {
            var result = (this).Clone();
            result.PersistentId = (Guid.NewGuid()).ToString(); //Need new unique key
            return result;
        }

        public override string ToString()
        {
            var result = base.ToString();

            // Fallback when the base text is empty; Protocol VXI11 with an empty ModelNumber gives
            // "'VXI11 '".
            if (string.IsNullOrEmpty(result))
            {
                result = String.Format("'{0} {1}'", Protocol, ModelNumber);
            }

            return result;
        }

        public string GetFavoriteSettingKey()
        {
            // The key depends on Protocol as well as on InstrumentKey.
            return (InstrumentKey.Combine(Protocol));
        }


        /// <summary>
        /// Copies base data first, then every TCPIP field; a target that is not a ModelDeviceTcpip
        /// gets only the base data. Assigning through the setters empties the target's cached VISA
        /// and SICL strings, so they are rebuilt from the copied values.
        /// </summary>
        protected override void CopyDataTo(ModelElement element)
        {
            base.CopyDataTo(element);
            ModelDeviceTcpip deviceTcpIpElement = element as ModelDeviceTcpip;

            if (deviceTcpIpElement == null)
                return;

            deviceTcpIpElement.AutoIdentify = this.AutoIdentify;
            deviceTcpIpElement.AdapterIndex = this.AdapterIndex;
            deviceTcpIpElement.IpAddressString = this.IpAddressString;
            deviceTcpIpElement.HostName = this.HostName;
            deviceTcpIpElement.DetailsSource = this.DetailsSource;
            deviceTcpIpElement.Port = this.Port;
            deviceTcpIpElement.Protocol = this.Protocol;
            deviceTcpIpElement.RemoteName = this.RemoteName;
            deviceTcpIpElement.WhatsHappening = this.WhatsHappening;
            deviceTcpIpElement.ServerID = this.ServerID;
            deviceTcpIpElement.HardwareServerKey = this.HardwareServerKey;
            deviceTcpIpElement.HardwareParentHashKey = this.HardwareParentHashKey;
            deviceTcpIpElement.IsAdvertiseAsDevice4HislipSoftware = this.IsAdvertiseAsDevice4HislipSoftware;
            deviceTcpIpElement.SecurityStatus = SecurityStatus;
        }

        /// <summary>
        /// Emptying is enough because VisaName and SiclAddress treat an empty cache as stale.
        /// </summary>
        private void ClearCachedProperties()
        {
            _visaName = String.Empty;
            _siclAddress = String.Empty;
        }

        /// <summary>
        /// Builds the VISA address for TCPIP interface
        /// </summary>
        /// <returns></returns>
        private string BuildVisaAddress()
        {
            // Every early return yields this empty string.
            string visaAddress = String.Empty;
            var lxiMdnsServiceType = default(LxiMdnsServiceType);

            try
            {
                // Enum.Parse throws ArgumentException for an empty or unknown name, and that
                // becomes an empty address.
                lxiMdnsServiceType = (LxiMdnsServiceType)Enum.Parse(typeof(LxiMdnsServiceType), Protocol);
            }
            catch (ArgumentException)
            {
                return visaAddress;
            }

            // The interface id prefix comes from the parent, so a device that is not under a
            // ModelInterfaceTcpip, or whose parent has no VisaInterfaceId, has no VISA address.
            var parentModelInterface = Parent as ModelInterfaceTcpip;
            if (parentModelInterface == null)
            {
                return visaAddress;
            }

            string interfaceId = parentModelInterface.VisaInterfaceId;
            if (String.IsNullOrEmpty(interfaceId))
            {
                return visaAddress;
            }

            string address = String.Empty;
            string scope = String.Empty;

            if (!String.IsNullOrEmpty(this.IpAddressString))
            {
                address = this.IpAddressString;

                if (address.Contains("@"))
                {
                    // We need to split out the scope info from the IP address
                    int separatorIndex = address.IndexOf("@");
                    scope = address.Substring(0, separatorIndex + 1);
                    address = address.Substring(separatorIndex + 1);
                }

                // Any colon is taken as IPv6, which is written bracketed: "fe80::1" becomes
                // "[fe80::1]", and a half-bracketed value gets only the missing side.
                if (address.Contains(":"))
                {
                    if (!address.StartsWith("["))
                    {
                        address = "[" + address;
                    }

                    if (!address.EndsWith("]"))
                    {
                        address = address + "]";
                    }
                }
            }
            else
            {
                // The host name is used only when no IP address is set.
                address = this.HostName;
            }

            if (String.IsNullOrEmpty(address))
            {
                return visaAddress;
            }

            var slash = String.Empty;

            // Telnet and any unlisted protocol fall to default and give an empty address.
            switch (lxiMdnsServiceType)
            {
                case LxiMdnsServiceType.RawPhysical: case LxiMdnsServiceType.LxiSocket: case LxiMdnsServiceType.ScpiRaw: case LxiMdnsServiceType.Scpi: case LxiMdnsServiceType.IvI_Lxi_ScpiRaw: case LxiMdnsServiceType.SOCKET: case LxiMdnsServiceType.VisaSocket:
                    visaAddress = String.Format("{0}::{1}::{2}::SOCKET", interfaceId, address, Port);
                    break;
                case LxiMdnsServiceType.HiSLIP: case LxiMdnsServiceType.LxiHislip: case LxiMdnsServiceType.HISlip: case LxiMdnsServiceType.HiSlip: case LxiMdnsServiceType.HISLIP: case LxiMdnsServiceType.IvI_Lxi_HiSlip: case LxiMdnsServiceType.IVICOMHiSLIP:
                    slash = RemoteName.Length > 0 ? RemoteName : "hislip0";
                    if (Port != 4880)
                    {
                        slash = string.Format("{1},{0}", Port, slash);   //"hislip1,XXXX"
                    }

                    visaAddress = String.Format("{0}::{1}{2}::{3}::INSTR", interfaceId, scope, address, slash);
                    break;
                case LxiMdnsServiceType.VXI11: case LxiMdnsServiceType.Vxi11: case LxiMdnsServiceType.IvI_Lxi_Vxi11: case LxiMdnsServiceType.VxiInst:
                    slash = RemoteName.Length > 0 ? RemoteName : "inst0";
                    visaAddress = String.Format("{0}::{1}::{2}::INSTR", interfaceId, address, slash);
                    break;
                default:
                    break;
            }
            return visaAddress;
        }

        /// <summary>
        /// Builds SICL address for TCPIP interface
        /// </summary>
        /// <returns></returns>
        private string BuildSiclAddress()
        {
            string siclAddress = String.Empty;
            var lxiMdnsServiceType = default(LxiMdnsServiceType);

            // Unlike BuildVisaAddress, the parent is checked before Protocol is parsed; either
            // failure gives an empty string.
            var parentModelInterface = Parent as ModelInterfaceTcpip;
            if (parentModelInterface == null || string.IsNullOrEmpty(parentModelInterface.SiclInterfaceId))
            {
                return siclAddress;
            }
            string interfaceId = parentModelInterface.SiclInterfaceId;

            try
            {
                lxiMdnsServiceType = (LxiMdnsServiceType)Enum.Parse(typeof(LxiMdnsServiceType), Protocol);
            }
            catch (ArgumentException)
            {
                return siclAddress;
            }

            string address = String.Empty;
            string scope = String.Empty;

            if (!String.IsNullOrEmpty(this.IpAddressString))
            {
                address = this.IpAddressString;

                if (address.Contains("@"))
                {
                    // We need to split out the scope info from the IP address
                    int separatorIndex = address.IndexOf("@");
                    scope = address.Substring(0, separatorIndex + 1);
                    address = address.Substring(separatorIndex + 1);
                }

                // TrimStart and TrimEnd remove every leading "[" and trailing "]", so "[fe80::1]"
                // becomes "fe80::1" before the formats add their own brackets.
                if (address.Contains(":"))
                {
                    // Strip out any brackets.  SICL addresses should always be unbracketed.
                    if (address.StartsWith("["))
                    {
                        address = address.TrimStart(new char[] { '[' });
                    }

                    if (address.EndsWith("]"))
                    {
                        address = address.TrimEnd(new char[] { ']' });
                    }
                }
            }
            else
            {
                address = this.HostName;
            }

            var slash = String.Empty;

            switch (lxiMdnsServiceType)
            {
                case LxiMdnsServiceType.RawPhysical: case LxiMdnsServiceType.LxiSocket: case LxiMdnsServiceType.ScpiRaw: case LxiMdnsServiceType.Scpi: case LxiMdnsServiceType.IvI_Lxi_ScpiRaw: case LxiMdnsServiceType.SOCKET: case LxiMdnsServiceType.VisaSocket:
                    siclAddress = String.Format("{0},{1}[{2}]", interfaceId, Port, address);
                    break;
                case LxiMdnsServiceType.HiSLIP: case LxiMdnsServiceType.LxiHislip: case LxiMdnsServiceType.HISlip: case LxiMdnsServiceType.HiSlip: case LxiMdnsServiceType.HISLIP: case LxiMdnsServiceType.IvI_Lxi_HiSlip: case LxiMdnsServiceType.IVICOMHiSLIP:
                    slash = RemoteName.Length > 0 ? RemoteName : "hislip0";
                    siclAddress = String.Format("{0},{1};hislip[{2}{3}]:{4}", interfaceId, Port, scope, address, slash);
                    break;
                case LxiMdnsServiceType.VXI11: case LxiMdnsServiceType.Vxi11: case LxiMdnsServiceType.IvI_Lxi_Vxi11: case LxiMdnsServiceType.VxiInst:
                    slash = RemoteName.Length > 0 ? RemoteName : "inst0";
                    siclAddress = String.Format("{0}[{1}]:{2}", interfaceId, address, slash);
                    break;
                default:
                    break;
            }
            return siclAddress;
        }
    }
}
