/*
 * A LAN host as the IO layer sees it: the name it was given (Hostname) and its IP address, which may
 * be unknown until LookupIpAddress resolves the name. LanName is what goes into a SICL/VISA LAN
 * address: the host name when there is one, else the address text. Serializable, because it crosses
 * the remoting boundary to the IO helper process.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ConnectionExpert.Native
{
    [Serializable]
    public class IPAddressEX
    {
        /// <summary>Which VXI-11 RPC service is probed on a LAN host.</summary>
        public enum LanProtocolEnum
        {
            VXI11,
            Vxi11DiscoverySocket,
            BothProtocols,
        }

        private string _hostname = string.Empty;
        private IPAddress _ipAddress;

        public IPAddressEX()
        {
        }

        public IPAddressEX(IPAddress ipAddress)
        {
            _ipAddress = ipAddress;
        }

        /// <summary>A new object holding the reserved IPv4 address 0.0.0.0 and no host name; it is not a valid address.</summary>
        public static IPAddressEX ReservedV4IpAddressEx => new IPAddressEX(IPAddress.Any);

        public string Hostname
        {
            get { return _hostname; }
            set { _hostname = value ?? string.Empty; }
        }

        public IPAddress IpAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        /// <summary>True when an address is held and it is neither 0.0.0.0 nor ::.</summary>
        public bool IsValidIpAddress => _ipAddress != null && !_ipAddress.Equals(IPAddress.Any) && !_ipAddress.Equals(IPAddress.IPv6Any);

        public string IpAddressString => _ipAddress == null ? string.Empty : _ipAddress.ToString();

        public string LanName => string.IsNullOrEmpty(_hostname) ? IpAddressString : _hostname;

        public byte[] GetAddressBytes() => (_ipAddress ?? IPAddress.Any).GetAddressBytes();

        /// <summary>Resolves Hostname (IPv4 preferred). Returns false and leaves the address unchanged when it cannot be resolved.</summary>
        public bool LookupIpAddress()
        {
            if (string.IsNullOrEmpty(_hostname))
                return false;
            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(_hostname.TrimEnd('.'));
                IPAddress found = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork) ?? (addresses.Length > 0 ? addresses[0] : null);
                if (found == null)
                    return false;
                _ipAddress = found;
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// An object for a host given by name or by address text. An address literal sets the address
        /// (and the host name to the same text); a name sets only the host name, leaving the address
        /// to LookupIpAddress.
        /// </summary>
        public static IPAddressEX ParseHostname(string hostName)
        {
            var result = new IPAddressEX { Hostname = hostName };
            if (IsLegalIPAddress(hostName))
                result._ipAddress = IPAddress.Parse(hostName.Trim('[', ']'));
            return result;
        }

        /// <summary>True for a dotted-quad IPv4 address or an IPv6 address (optionally in brackets).</summary>
        public static bool IsLegalIPAddress(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            IPAddress address;
            if (!IPAddress.TryParse(text.Trim('[', ']'), out address))
                return false;
            return address.AddressFamily == AddressFamily.InterNetworkV6 || text.Split('.').Length == 4;
        }

        public override string ToString() => LanName;
    }
}
