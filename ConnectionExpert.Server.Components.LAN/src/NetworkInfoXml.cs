/*
 * Holds one network interface parsed from an LXI identification document, together with its
 * address strings. It also ranks interfaces by IP type, which lets LxiInfoXml keep them ordered
 * IPv4 first, untyped next and IPv6 last.
 */
namespace ConnectionExpert.Server.Components.LAN
{
    public class NetworkInfoXml
    {
        #region constants ...
        private const string IpTypeV4 = "IPv4";
        private const string IpTypeV6 = "IPv6";
        #endregion constants ...

        // specified by XML elements
        private string _hostname = string.Empty;
        private string _ipAddress = string.Empty;
        private string _macAddress = string.Empty;
        private string _ipType = string.Empty;
        private string _subnetMask = string.Empty;
        private string _gateway = string.Empty;
        private bool _dhcpEnabled;
        private bool _autoIpEnabled;
        private string[] _instrumentAddressStrings = new string[0];

        #region constructor ...
        public NetworkInfoXml(string ipType,
            string hostname,
            string ipAddress,
            string macAddress,
            string subnetMask,
            string gateway,
            bool dhcpEnabled,
            bool autoIpEnabled,
            string[] instrumentAddressStrings)
        {
            _ipType = ipType;
            _hostname = hostname;
            _ipAddress = ipAddress;
            _macAddress = macAddress;
            _subnetMask = subnetMask;
            _gateway = gateway;
            _dhcpEnabled = dhcpEnabled;
            _autoIpEnabled = autoIpEnabled;
            // The caller's array is stored by reference, not copied.
            _instrumentAddressStrings = instrumentAddressStrings;
        }
        #endregion constructor ...

        #region public properties
        public string Hostname
        {
            get { return _hostname; }
        }

        public string IpAddress
        {
            get { return _ipAddress; }
        }

        public string MacAddress
        {
            get { return _macAddress; }
        }

        public string IpType
        {
            get { return _ipType; }
        }

        public string SubnetMask
        {
            get { return _subnetMask; }
        }

        public string Gateway
        {
            get { return _gateway; }
        }

        public bool DhcpEnabled
        {
            get { return _dhcpEnabled; }
        }

        public bool AutoIpEnabled
        {
            get { return _autoIpEnabled; }
        }

        public string[] InstrumentAddressStrings
        {
            get { return _instrumentAddressStrings; }
        }
        #endregion public properties

        public bool MatchIpType(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress) || string.IsNullOrEmpty(IpType))
            {
                return true;
            }
            return IpType.Equals((ipAddress.Contains(":") ? IpTypeV6 : IpTypeV4), System.StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Negative when this interface ranks before the other, zero when both have the same rank.
        /// </summary>
        public int CompareByIpType(NetworkInfoXml networkInfo)
        {
            return GetOrderByIpType().CompareTo(networkInfo.GetOrderByIpType());
        }

        private int GetOrderByIpType()
        {
            // Case-sensitive, so a lowercase ipv4 falls to the default rank 2, the same as a
            // missing type.
            switch (IpType)
            {
                case (IpTypeV4): { return 1; }
                case (IpTypeV6): { return 3; }
                default: return 2;
            }
        }
    }
}
