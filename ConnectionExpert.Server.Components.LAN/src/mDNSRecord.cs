/*
 * Holds one discovered network service for an instrument, keeping its host inside a single
 * IPAddressEX object alongside ports, adapter index, service type and text-record details. The
 * private constructor means records come only from CreateInstance, which stores the service name,
 * parses the host name into the IPAddressEX and marks the record as not yet added. The other
 * fields keep their defaults until callers fill them through setters. HostName and IpAddress both
 * read from the same IPAddressEX, and reading IpAddress can call LookupIpAddress on it, so a
 * getter may change that object's state.
 */
using System;
using System.Net;
using ConnectionExpert.Native;
using Keysight.GartaLin.Connectivity.MdnsBrowser;

namespace ConnectionExpert.Server.Components.LAN
{
    /// <summary>
    /// A class for holding mDNS Service Description Records
    /// </summary>
    public class mDNSRecord
    {
        #region Abbreviations
        // FQDN => Fully Qualified Domain Name
        // IP => Internet Protocol
        // SRV => Service Record
        // TXT => Ascii Text Record
        #endregion

        #region Fields
        private string m_fullDnsName = String.Empty;
        private string m_serviceName = String.Empty;
        /// <summary>
        /// Starts as IPAddressEX.ReservedV4IpAddressEx, and CreateInstance replaces it with the
        /// object parsed from the host name; the HostIpAddressEx setter may later replace it again,
        /// including with null.
        /// </summary>
        private IPAddressEX m_hostIpAddressEx = IPAddressEX.ReservedV4IpAddressEx;
        /// <summary>
        /// Holds -1 until a caller assigns the adapter the service was found on.
        /// </summary>
        private int m_adapterIndex = -1;
        /// <summary>
        /// Unlike the HTTP and HiSlip ports, this has no preset value and reads as 0 until it is
        /// set.
        /// </summary>
        private int m_portScpiRaw;
        /// <summary>
        /// Defaults to 80 and 4880 respectively, so these read as those numbers unless a setter
        /// overrides them.
        /// </summary>
        private int m_portHttp = 80;
        private int m_portHiSlip = 4880;
        private string m_txtvers = String.Empty;
        private string m_manufacturer = String.Empty;
        private string m_model = String.Empty;
        private string m_serialNumber = String.Empty;
        private string m_firmwareVersion = String.Empty;
        private string m_httpPath = String.Empty;        
        #endregion

        #region Properties
        /// <summary>
        /// Gets/Sets the full mDNS DNS service instance name
        /// </summary>
        public string FullDnsName
        {
            get { return m_fullDnsName; }
            set { m_fullDnsName = value; }
        }

        /// <summary>
        /// Gets/Sets the mDNS service name
        /// </summary>
        public string ServiceName
        {
            get { return m_serviceName; }
            set { m_serviceName = value;}
        }

        /// <summary>
        /// Gets/Sets the host IPv4 address in an IPAddressEx object.
        /// </summary>
        public IPAddressEX HostIpAddressEx
        {
            get { return m_hostIpAddressEx; }
            set { m_hostIpAddressEx = value; }
        }

        /// <summary>
        /// Gets the DNS Host Name of the service.
        /// </summary>
        public string HostName
        {
            get
            {
                string result = String.Empty;
                // The HostIpAddressEx setter accepts null, so this getter returns an empty string
                // rather than dereferencing a missing address object.
                if (m_hostIpAddressEx != null)
                {
                    result = m_hostIpAddressEx.Hostname;
                }

                return result;
            }
        }

        /// <summary>
        /// Gets/Sets the IPaddress of the host as a string.
        /// </summary>
        public string IpAddress
        {
            get
            {
                string result = String.Empty;
                // Same null guard as HostName: with no IPAddressEX held, the result is an empty
                // string.
                if (m_hostIpAddressEx != null)
                {
                    // When the held object reports no valid address, LookupIpAddress is called
                    // first so that IpAddressString is read only after that attempt; this means a
                    // plain read can change the stored object.
                    if (!m_hostIpAddressEx.IsValidIpAddress)
                    {
                        m_hostIpAddressEx.LookupIpAddress();
                    }
                    result = m_hostIpAddressEx.IpAddressString;
                }

                return result;
            }

            set
            {
                try
                {
                    IPAddress ipAddress = IPAddress.Parse(value);
                    // Writes into the held IPAddressEX in place rather than building a new one, so
                    // any other holder of that same object sees the change.
                    m_hostIpAddressEx.IpAddress = ipAddress;
                }
                catch (FormatException)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets/Sets the network adapter number that the mDNS service was discovered on.
        /// </summary>
        public int AdapterIndex
        {
            get { return m_adapterIndex; }
            set { m_adapterIndex = value; }
        }

        /// <summary>
        /// Auto-property with no initializer, so it holds the enum's default value until set.
        /// </summary>
        public LxiMdnsServiceType ServiceType { get; set; }

        /// <summary>
        /// Gets/Sets the VISA IP port.
        /// </summary>
        public int PortScpiRaw
        {
            get { return m_portScpiRaw; }
            set { m_portScpiRaw = value; }
        }

        /// <summary>
        /// Gets/Sets the IP Port number for the web service.
        /// </summary>
        public int PortHttp
        {
            get { return m_portHttp; }
            set { m_portHttp = value; }
        }

        /// <summary>
        /// Gets/Sets the VISA HiSlip port (also known as VISA-Socket) for the instrument version 1.4 only.
        /// </summary>
        public int PortHiSlip
        {
            get { return m_portHiSlip; }
            set { m_portHiSlip = value;}
        }

        /// <summary>
        /// Gets/Sets false if this record has not been added to the gridview, true if it has been added.
        /// Used when browing for instruments to limit the gridview to one instance of the service.
        /// </summary>
        public bool IsAdded { get; set; }

        /// <summary>
        /// Gets/Sets the version of the interface description that the instrument is a member.
        /// </summary>
        public string Txtvers
        {
            get { return m_txtvers; }
            set { m_txtvers = value; }
        }


        /// <summary>
        /// Gets/Sets the device manufaturer.
        /// </summary>
        public string Manufacturer
        {
            get { return m_manufacturer; }
            set { m_manufacturer = value ;}
        }

        /// <summary>
        /// Gets/Sets the device model information (model number).
        /// </summary>
        public string Model
        {
            get { return m_model; }
            set { m_model = value; }
        }

        /// <summary>
        /// Gets/Sets the serial number of the device.
        /// </summary>
        public string SerialNumber
        {
            get { return m_serialNumber; }
            set { m_serialNumber = value; }
        }

        /// <summary>
        /// Gets/Sets the firmware version of the device.
        /// </summary>
        public string FirmwareVersion
        {
            get { return m_firmwareVersion; }
            set { m_firmwareVersion = value; }
        }

        /// <summary>
        /// Gets/Sets the HTTP path of the device.
        /// This was included in the TXT record of the Zeroconf record.
        /// </summary>
        public string HttpPath
        {
            get { return m_httpPath; }
            set { m_httpPath = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Private, so code outside the class cannot construct a record directly and must use
        /// CreateInstance.
        /// </summary>
        mDNSRecord() { }
        ~mDNSRecord() { }
        #endregion

        #region Public Static Methods

        /// <summary>
        /// Creates an instance of the mDNSRecord class.
        /// </summary>
        /// <param name="serviceName">The mDNS service name</param>
        /// <param name="hostName">the host name</param>
        /// <returns>An instance of this class.</returns>
        public static mDNSRecord CreateInstance(string serviceName,
                                                string hostName)
        {
            mDNSRecord result = new mDNSRecord();
            if (result != null)
            {
                // A new record always starts as not yet added, whatever the browse state of
                // earlier records for the same service.
                result.IsAdded = false;
                // Assigns the backing field directly; the value is stored as given, with no check
                // for null or empty.
                result.m_serviceName = serviceName;
                // HostName and IpAddress both read from this parsed object, so the host name
                // passed in decides what they later return.
                result.m_hostIpAddressEx = IPAddressEX.ParseHostname(hostName);
            }

            return result;
        }
        #endregion
    }
}
