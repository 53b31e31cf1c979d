/*
 * Parses an LXI identification document, either fetched over HTTP or given as text, into read-only
 * device properties and an ordered set of network interfaces. The static Load methods are the only
 * way to get an instance. Each one clamps the timeout, fetches through the base class, and parses
 * with ProcessXML or ProcessXMLSecurity. Both return the instance on success and null on any
 * failure. ProcessXML fills the string properties and NetworkInfos, while ProcessXMLSecurity fills
 * only SupportSecurity. Element lookups go through GetNodes and base-class helpers that use the
 * namespace state set up for each document.
 */
using System;
using System.Threading;
using System.Xml;
using System.Net;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Components.LAN
{
    /***********************************************************************************************
     *  Class for working with the Management XML file on the instrument's web server.
     * 
     *  Exposes relevant properties and values for use with the Instrument Explorer instrument
     *  discovery and identification mechanisms.
     *  
     *  Provides XML namespace-ignoring parsing of the XML data.
     *  
     *  The instrument address and timeout must be passed to the LoadLxiInfo() method.
     *  
     *  The address may be in URL form (http://255.255.255.255:80/lxi/identification.xml) or in
     *  just IP address form (255.255.255.255:80).
     *  
     *  The timeout may be zero to indicate no timeout, or a positive millisecond timeout for requests.
     * 
     ***********************************************************************************************/
    public class LxiInfoXml : LxiXmlBase
    {
        #region constants ...
        //XML Elements ...
        private const string DeviceElement = "/LXIDevice";
        /// <summary>
        /// Element names are looked up relative to the document element, under the namespace prefix
        /// when one is set.
        /// </summary>
        private const string ManufacturerElement = "Manufacturer";
        private const string ModelElement = "Model";
        private const string SerialNumberElement = "SerialNumber";
        private const string FirmwareRevisionElement = "FirmwareRevision";
        private const string LxiClassElement = "LXIClass";
        private const string SpecificationElement = "LXIVersion";
        private const string NetworkElement = "Interface";
        /// <summary>
        /// Fallback element name, tried only when no Interface element is present.
        /// </summary>
        private const string NetworkElement2 = "NetworkInterface";
        private const string HostnameElement = "Hostname";
        private const string IpAddressElement = "IPAddress";
        private const string MacAddressElement = "MACAddress";
        private const string IpTypeAttribute = "IPType";
        private const string ManufacturerDescriptionElement = "ManufacturerDescription";
        private const string UserDescriptionElement = "UserDescription";
        private const string DomainElement = "Domain";
        private const string HomepageUrlElement = "HomepageURL";
        private const string DriverUrlElement = "DriverURL";
        private const string SubnetMaskElement = "SubnetMask";
        private const string GatewayElement = "Gateway";
        private const string DhcpEnabledElement = "DHCPEnabled";
        private const string AutoIpEnabledElement = "AutoIPEnabled";
        private const string  InterfaceTypeAttribute = "InterfaceType";
        private const string InstrumentAddressStringElement = "InstrumentAddressString";
        private const string LXIExtendedFunctionsElement = "LXIExtendedFunctions";
        private const string FunctionElement = "Function";
        private const string FunctionNameAttribute = "FunctionName";
        /// <summary>
        /// Path that MakeInfoUrl appends when no override is given.
        /// </summary>
        private const string InfoPathDefault = "/lxi/identification";

        #endregion constants ...

      
        /// <summary>
        /// Set only by ProcessXMLSecurity, so it stays false on instances built by ProcessXML.
        /// </summary>
        private bool _supportSecurity = false;

        #region Member Variables ...
        private string _infoPath = "";
        private Int32 _timeout = 3000;
        #endregion Member Variables

        #region Constructors ...
        /// <summary>
        /// Private, so instances come only from the static Load methods.
        /// </summary>
        private LxiInfoXml()
        {
            
        }
        #endregion Constructors ...

        #region Public Properties ...
        public string InfoPath
        {
            get { return _infoPath; }
            set { _infoPath = value; }
        }
        public Int32 Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        /// <summary>
        /// Comma-joined identity in a fixed order: Maker, X1, 42 and 1.0 give Maker,X1,42,1.0, and
        /// missing elements leave empty fields, as in ,,,.
        /// </summary>
        public string IdnEquivalent
        {
            get { return String.Format("{0},{1},{2},{3}", Manufacturer, Model, SerialNumber, FirmwareRevision); }
        }

        // specified by XML elements
        private string _manufacturer = "";
        private string _model = "";
        private string _serialNumber = "";
        private string _firmwareRevision = "";
        private string _lxiClass = "";
        private string _specificationVersion = "";
        private string _description = "";
        private string _userDescription = "";
        private string _domain = "";
        private string _homepageUrl = "";
        private string _driverUrl = "";
        /// <summary>
        /// Starts as an empty array so NetworkInfos is never null, even when parsing finds no
        /// interfaces.
        /// </summary>
        private NetworkInfoXml[] _networkInfos = new NetworkInfoXml[0];

        public string Manufacturer
        {
            get { return _manufacturer; }
        }

        public string Model
        {
            get { return _model; }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
        }

        public string FirmwareRevision
        {
            get { return _firmwareRevision; }
        }

        public string LxiClass
        {
            get { return _lxiClass; }
        }

        public string SpecificationVersion
        {
            get { return _specificationVersion; }
        }

        public string Description
        {
            get { return _description; }
        }

        public string UserDescription
        {
            get { return _userDescription; }
        }

        public string Domain
        {
            get { return _domain; }
        }

        public string HomepageUrl
        {
            get { return _homepageUrl; }
        }

        public string DriverUrl
        {
            get { return _driverUrl; }
        }

        public NetworkInfoXml[] NetworkInfos
        {
            get { return _networkInfos; }
        }
        public bool SupportSecurity { get { return _supportSecurity; } }

        #endregion Public Properties ...

        #region Public Methods
        /// <summary>
        /// Combines the given address with the default identification path through the base class.
        /// </summary>
        public static string MakeInfoUrl(string path)
        {
            return MakeInfoUrl(path, InfoPathDefault);
        }

        public static LxiInfoXml LoadLxiInfo(string path, int timeout)
        {
            // Zero, negative or too-large timeouts are replaced by the default, so zero also gets
            // the default here.
            if (timeout < 1 || timeout > MAX_REQUEST_TIMEOUT)
            {
                timeout = DEFAULT_REQUEST_TIMEOUT;
            }

            LxiInfoXml lxiInfo = new LxiInfoXml();
            string xmlString = lxiInfo.FetchXmlFile(path, timeout);

            // An empty or unparsable fetch result makes LoadXml throw inside ProcessXML, which
            // then returns null.
            return lxiInfo.ProcessXML(xmlString);
        }

        /// <summary>
        /// Parses text already in hand, with no request and no timeout.
        /// </summary>
        public static LxiInfoXml LoadLxiInfo(string xml) 
        {
            LxiInfoXml lxiInfo = new LxiInfoXml();
            return lxiInfo.ProcessXML(xml);
        }

        public static LxiInfoXml LoadLxiSecurityInfo(string path, int timeout)
        {
            if (timeout < 1 || timeout > MAX_REQUEST_TIMEOUT)
            {
                timeout = DEFAULT_REQUEST_TIMEOUT;
            }

            LxiInfoXml lxiInfo = new LxiInfoXml();
            string xmlString = lxiInfo.FetchXmlFile(path, timeout);

            // Only the security flag is filled; the descriptive properties stay empty strings.
            return lxiInfo.ProcessXMLSecurity(xmlString);
        }

        #endregion Public Methods
        
        private LxiInfoXml ProcessXML(string xmlString)
        {
            XmlDocument xmlDoc = null;

            try
            {
                xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlString);

                // Namespace handling is set before any lookup, because GetNodes builds its XPath
                // from _namespaceManager and _xmlPrefix.
                SetNamespaceManager(xmlDoc);

                XmlNode device = GetLxiDeviceNode(xmlDoc);
                if (device == null)
                {
                    return null;
                }

                // If extraction throws part way through, the catch returns null, so a half-filled
                // instance never reaches the caller.
                ExtractPropertyValues(device);

                return this;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private LxiInfoXml ProcessXMLSecurity(string xmlString)
        {
            XmlDocument xmlDoc = null;

            try
            {
                xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlString);

                SetNamespaceManager(xmlDoc);

                XmlNode device = GetLxiDeviceNode(xmlDoc);
                if (device == null)
                {
                    return null;
                }

                // A document without LXIExtendedFunctions yields null rather than an instance with
                // SupportSecurity false.
                XmlNode extendfuncs = GetNode(device, LXIExtendedFunctionsElement);
                if (extendfuncs == null)
                {
                    return null;
                }

                XmlNodeList funcs = GetNodes(extendfuncs, FunctionElement);
                if (funcs == null)
                {
                    return null;
                }

                // Stops at the first Function whose FunctionName is exactly LXI Security; the
                // comparison is case-sensitive.
                for (int i = 0; i < funcs.Count; i++)
                {
                    XmlAttribute attr = funcs[i].Attributes[FunctionNameAttribute];
                    if (attr != null && attr.Value == "LXI Security")
                    {
                        _supportSecurity = true;
                        break;
                    }
                }
                return this;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #region Helper Methods - Parsing XML Data ...

        /// <summary>
        /// Returns the root element of an LXI document, which is expected to be
        /// the LXIDevice node.
        /// </summary>
        /// <param name="doc">The XML document to get the LXIDevice node from.</param>
        /// <returns>An XML node with the root element set to LXIDevice.</returns>
        private XmlNode GetLxiDeviceNode(XmlDocument doc)
        {
            if (doc == null)
            {
                return null;
            }

            // The document element is returned whatever its name, so a root other than LXIDevice
            // is still parsed.
            return doc.DocumentElement;
        }
        
        private void ExtractPropertyValues(XmlNode device)
        {
            if (device == null)
            {
                return; 
            }

            //extract property values for the LXI device 
            _manufacturer = GetNodeValue(device, ManufacturerElement);
            _model = GetNodeValue(device, ModelElement);
            _serialNumber = GetNodeValue(device, SerialNumberElement);
            _firmwareRevision = GetNodeValue(device, FirmwareRevisionElement);
            _lxiClass = GetNodeValue(device, LxiClassElement);
            _specificationVersion = GetNodeValue(device, SpecificationElement);
            _description = GetNodeValue(device, ManufacturerDescriptionElement);
            _userDescription = GetNodeValue(device, UserDescriptionElement);
            _domain = GetNodeValue(device, DomainElement);
            _homepageUrl = GetNodeValue(device, HomepageUrlElement);
            _driverUrl = GetNodeValue(device, DriverUrlElement);

            // Interface elements are preferred; NetworkInterface elements are read only when there
            // are none, and the two are never combined.
            XmlNodeList networkInterfaces = GetNodes(device, NetworkElement);

            if (networkInterfaces == null || networkInterfaces.Count == 0)
            {
                networkInterfaces = GetNodes(device, NetworkElement2);
            }

            if (networkInterfaces != null)
            {
                System.Collections.Generic.List<NetworkInfoXml> networkInfoList = new System.Collections.Generic.List<NetworkInfoXml>();

                for (int  i = 0; i < networkInterfaces.Count; i++)
                {
                    XmlNode network = networkInterfaces[i];

                    if (network != null)
                    {
                        NetworkInfoXml networkInfo = LoadNetworkInformation(network);

                        // use insertion sort so the network info list is always sorted
                        networkInfoList.Add(networkInfo);
                        int index = networkInfoList.Count - 1;
                        for (; index > 0; --index)
                        {
                            // Breaking on equal ranks keeps interfaces of the same type in
                            // document order. Example: IPv6, IPv4, then one with no IPType (ranks
                            // 3, 1, 2) end up ordered IPv4, untyped, IPv6.
                            if (networkInfo.CompareByIpType(networkInfoList[index - 1]) >= 0)
                            {
                                break;
                            }
                            networkInfoList[index] = networkInfoList[index - 1];
                        }
                        networkInfoList[index] = networkInfo;
                    }
                }
                // With no interface elements of either name, the array becomes empty.
                _networkInfos = networkInfoList.ToArray();
            }
        }

        private NetworkInfoXml LoadNetworkInformation(XmlNode network)
        {
            if (network == null)
            {
                return null;
            }

            XmlAttribute ipTypeAttr = network.Attributes[IpTypeAttribute];
            // A missing IPType gives an empty type, which ranks between IPv4 and IPv6 and matches
            // any address in MatchIpType.
            string ipType = ipTypeAttr != null ? ipTypeAttr.Value : String.Empty;
            string hostname = GetNodeValue(network, HostnameElement);
            string ipAddress = GetNodeValue(network, IpAddressElement);
            string macAddress = GetNodeValue(network, MacAddressElement);
            string subnetMask = GetNodeValue(network, SubnetMaskElement);
            string gateway = GetNodeValue(network, GatewayElement);
            XmlNode dhcpNode = GetNode(network, DhcpEnabledElement);
            // Each boolean falls back to false when its element is missing or cannot be parsed.
            bool dhcpEnabled = GetNodeBoolean(dhcpNode);
            XmlNode autoIpNode = GetNode(network, AutoIpEnabledElement);
            bool autoIpEnabled = GetNodeBoolean(autoIpNode);
            XmlNodeList connStringNodes = GetNodes(network, InstrumentAddressStringElement);
            // Address strings keep their raw InnerText and are not trimmed or HTML-decoded like
            // the other values.
            string[] connectionStrings = new string[connStringNodes.Count];

            for (int i = 0; i < connStringNodes.Count; i++)
            {
                connectionStrings[i] = connStringNodes[i].InnerText;
            }

            return new NetworkInfoXml(ipType, hostname, ipAddress, macAddress, subnetMask, gateway,
                dhcpEnabled, autoIpEnabled, connectionStrings);
        }

        #region Node Value Helpers ...

        /// <summary>
        /// Returns the nodes with a specified element name from a parent node.
        /// </summary>
        /// <param name="parent">The node to scan for an element with the passed name.</param>
        /// <param name="element">The element name of the node to retrieve.</param>
        /// <returns>A list of the nodes with the matching element name.</returns>
        private XmlNodeList GetNodes(XmlNode parent, string element)
        {
            if (parent == null || element == null)
            {
                return null;
            }

            // Without a namespace manager, the element name is used directly as a relative XPath.
            // Otherwise it is prefixed with _xmlPrefix and resolved through the manager, so
            // namespaced documents still match.
            if (_namespaceManager == null)
            {
                return parent.SelectNodes(element);
            }
            else
            {
                string xpath = _xmlPrefix + element;
                return parent.SelectNodes(xpath, _namespaceManager);
            }
        }

        private string GetNodeText(XmlNode node)
        {
            if (node == null)
            {
                return string.Empty;
            }

            //get the inner text, trim out extra whitespaces and decode it
            return System.Web.HttpUtility.HtmlDecode(node.InnerText.ToString().Trim());
        }

        private string GetNodeValue(XmlNode parent, string element)
        {
            // A null child becomes an empty string in GetNodeText.
            XmlNode child = GetNode(parent, element);
            return GetNodeText(child);
        }

        private bool GetNodeBoolean(XmlNode node)
        {
            if (node == null)
            {
                return false;
            }

            bool retVal = false;
            // TryParse ignores case and surrounding whitespace, so " True " parses as true, while
            // 1 or yes leave the result false.
            bool.TryParse(GetNodeText(node), out retVal);

            return retVal;
        }
        #endregion Node Value Helpers ...
        #endregion Helper Methods - Parsing XML Data ...
    }
}
