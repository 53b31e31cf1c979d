/*
 * Reads an XML device configuration file and serves its VXI-11 interfaces, GPIB-PCI interfaces,
 * localhost devices and an update-check suppression flag from a cache held in static fields, so
 * every instance sees the same data. Each getter first calls LoadConfig, which re-parses the file
 * only when its last write time is later than the time recorded at the previous load, and then
 * hands back a new list. SetAttribute and GetAttribute skip the cache: they load the file fresh,
 * find an interface element by its visaname, and read or write one attribute. The file path is
 * computed once under the common application data folder unless a derived class supplies one
 * through SetConfigFilePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using ConnectionExpert.Framework;
using ConnectionExpert.Server.Components.GpibPci;
using ConnectionExpert.Server.Components.LAN;
using ConnectionExpert.Server.Components.Vxi11Server;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using Keysight.GartaLin.Connectivity.MdnsBrowser;

namespace ConnectionExpert.Server.Components.DeviceIoConfig
{
    /// <summary>
    /// DefaultDeviceIoConfig - The default implementation of IDeviceIoConfig. The interaces and devices defined in DeviceIO.config are managed and the replies to the
    ///                         public methods are based on what's stored in that configuration file.
    /// </summary>
    public class DefaultDeviceIoConfig : IDeviceIoConfig
    {
        /// <summary>
        /// Constructor. Save a reference to the IOC container that was passed in.
        /// </summary>
        /// <param name="container">The IOC container</param>
        public DefaultDeviceIoConfig(IServiceProvider container)
        {
            _container = container;
            // The logger belongs to this instance, but the cached configuration it reports on
            // lives in static fields that every instance shares.
            mLogger = _container.GetService<ILoggerFactory>().CreateLogger<DefaultDeviceIoConfig>();
        }

        #region IDeviceIoConfig Members

        /// <summary>
        /// ConfigFileExists - True if we're able to determine the config file path, and the config file path points to an actual file.
        /// </summary>
        public bool ConfigFileExists
        {
            // The empty check runs first, so File.Exists is only asked about a path that could
            // actually be resolved.
            get { return !String.IsNullOrEmpty(ConfigFilePath) && File.Exists(ConfigFilePath); }
        }

        /// <summary>
        /// SuppressVersionUpdateChecks - True if all version update checks are suppressed. False if the IO Libraries Update Wizard should be enabled.
        /// </summary>
        public bool SuppressVersionUpdateChecks
        {
            get 
            { 
                // LoadConfig refreshes the static cache if the file was written since the last
                // load, so the flag reflects the file's current content.
                LoadConfig();
                return _suppressVersionUpdateChecks; 
            }
        }

        /// <summary>
        /// GetVxi11DriverName - Get the name of the Tulip driver that is used for VXI-11 (LAN/LXI/VXI-11) connections.
        /// </summary>
        /// <returns>The driver name, or an empty string if the driver name cannot be retrieved.</returns>
        public string GetVxi11DriverName()
        {
            // Stays empty when no listed interface qualifies, including when the file is missing
            // or has no VXI-11 section.
            string driverName = String.Empty;
            // The call refreshes the cache and iterates a copy, and the first interface that
            // reports itself as a VXI-11 server supplies the name; later matches are ignored.
            foreach (ModelInterface modelInterface in GetVxi11Interfaces())
            {
                if (modelInterface.IsVxi11Server())
                {
                    driverName = modelInterface.TulipDriverName;
                    break;
                }
            }
            return driverName;
        }

        /// <summary>
        /// GetVxi11Interfaces - Retrieve the list of VXI-11 interfaces that are defined in the DeviceIO.config file.
        /// </summary>
        /// <returns>A list of interfaces. An empty list is returned if there are no interfaces defined in the config file.</returns>
        public List<ModelInterface> GetVxi11Interfaces()
        {
            LoadConfig();
            // A new list is returned, so callers can add or remove items without changing the
            // cached list that later calls see.
            return CopyList(_vxi11Interfaces);
        }

        /// <summary>
        /// GetGpibPciInterfaces - Retrieve the list of vendor-specific GPIB-PCI interfaces that are defined in the DeviceIO.config file.
        /// </summary>
        /// <returns>A list of interfaces. An empty list is returned if there are no GPIB-PCI interfaces defined in the config file.</returns>
        public List<ModelInterface> GetGpibPciInterfaces()
        {
            LoadConfig();
            return CopyList(_gpibPciInterfaces);
        }

        /// <summary>
        /// GetLocalhostDevices - Retrieve the localhost devices that are defined in the DeviceIO.config file.
        /// </summary>
        /// <returns>The devices. An empty list is returned if there is no device defined in the config file.</returns>
        public List<ModelDevice> GetLocalhostDevices()
        {
            LoadConfig();
            return CopyList(_localhostDevices);
        }

        /// <summary>
        /// Works on the file itself, not the cache, and writes it back only when a matching
        /// interface element was found. It returns false when no element matches or when loading,
        /// changing or saving throws. Saving normally gives the file a later write time, so the
        /// next getter call re-parses it and picks up the change.
        /// </summary>
        public bool SetAttribute(string visaName, string attributeName, string value)
        {
            bool result = false;
            try
            {
                // A missing file or malformed XML throws here; control then moves to the catch and
                // the result stays false.
                XDocument configDoc = XDocument.Load(ConfigFilePath);
                if (SetAttributeImpl(configDoc, visaName, attributeName, value))
                {
                    configDoc.Save(ConfigFilePath);
                    result = true;
                }
            }
            catch (Exception e)
            {
                e.Handle(mLogger, string.Format("{0}: Error processing CDF config file {1}: {2}", nameof(DefaultDeviceIoConfig) + "." + "SetAttribute", 
                                                _cfgXmlFileName, e.Message));                
            }
            return result;
        }

        /// <summary>
        /// Reads straight from the file, so it sees changes made by SetAttribute or by other
        /// writers even before the cache reloads.
        /// </summary>
        public bool GetAttribute(string visaName, string attributeName, out string value)
        {
            bool result = false;
            // The out parameter must be assigned on every path, including the one where
            // XDocument.Load throws before GetAttributeImpl runs.
            value = string.Empty;
            try
            {
                XDocument configDoc = XDocument.Load(ConfigFilePath);
                if (GetAttributeImpl(configDoc, visaName, attributeName, out value))
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                e.Handle(mLogger, string.Format("{0}: Error processing CDF config file {1}: {2}", nameof(DefaultDeviceIoConfig) + "." + "GetAttribute", 
                                               _cfgXmlFileName, e.Message));
            }
            return result;
        }

        /// <summary>
        /// The attribute name is matched case-insensitively. An existing attribute keeps its own
        /// spelling and only its value changes, while a new attribute takes the caller's spelling.
        /// For example, setting "hidden" on an element that has Hidden="0" updates Hidden rather
        /// than adding a second attribute. True is returned whenever the element exists, even if
        /// the value did not change.
        /// </summary>
        private bool SetAttributeImpl( XDocument configDoc, string visaName, string attributeName, string value)
        {
            XElement foundElement = FindMatchedXElement(configDoc, visaName);
            if (foundElement != null)
            {
                XAttribute foundClosestMatchAttribute = foundElement.Attributes().Where(attr => attr.Name.ToString().Equals(attributeName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault<XAttribute>();
                if (foundClosestMatchAttribute != null)
                {
                    foundClosestMatchAttribute.SetValue(value);
                }
                else
                {
                    // An attribute name that is not a valid XML name throws here; SetAttribute
                    // catches it and returns false.
                    foundElement.Add(new XAttribute(attributeName, value));
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns false both when no interface has the visaname and when the interface lacks the
        /// attribute, so callers cannot tell the two cases apart; value is then empty.
        /// </summary>
        private bool GetAttributeImpl(XDocument configDoc, string visaName, string attributeName, out string value)
        {
            value = string.Empty;
            XElement foundElement = FindMatchedXElement(configDoc, visaName);
            if (foundElement != null)
            {
                XAttribute foundClosestMatchAttribute = foundElement.Attributes().Where(attr => attr.Name.ToString().Equals(attributeName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault<XAttribute>();
                if (foundClosestMatchAttribute != null)
                {
                    value = foundClosestMatchAttribute.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Searches the VXI-11 section first and the GPIB-PCI section second, comparing each
        /// element's visaname attribute case-insensitively. The first hit wins, so a visaname
        /// present in both sections resolves to the VXI-11 entry. Every child element of a section
        /// is considered, whatever its element name, unlike GetElementsFromConfig, which keeps only
        /// Interface elements. Null is returned when neither section has a match or neither section
        /// exists.
        /// </summary>
        private XElement FindMatchedXElement(XDocument configDoc, string visaName)
        {
            XElement root = configDoc.Root.Element(_vxi11InterfacesTag);
            XElement foundElement = null;
            // Search for exact match in vxi11 set.
            if (root != null)
            {
                foreach (XElement interfaceElem in root.Elements())
                {
                    // If an element carries visaname attributes that differ only in case, the
                    // first one in document order is used.
                    XAttribute visaNameAttr = interfaceElem.Attributes().Where(attr => attr.Name.ToString().Equals("visaname", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault<XAttribute>();
                    if ((visaNameAttr != null) && (visaNameAttr.Value.Equals(visaName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // found the closest matching interface. See if it has the specified attribute.
                        foundElement = interfaceElem;
                        break;
                    }
                }
            }

            // The GPIB-PCI section is searched only when the VXI-11 section produced no match.
            root = configDoc.Root.Element(_gpibPciInterfacesTag);
            // Search for exact match in gpib set
            if ((foundElement == null) && (root != null))
            {
                foreach (XElement interfaceElem in root.Elements())
                {
                    XAttribute visaNameAttr = interfaceElem.Attributes().Where(attr => attr.Name.ToString().Equals("visaname", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault<XAttribute>();
                    if ((visaNameAttr != null) && (visaNameAttr.Value.Equals(visaName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // found the closest matching interface. See if it has the specified attribute.
                        foundElement = interfaceElem;
                        break;
                    }
                }
            }
            return foundElement;
        }
        #endregion

        /// <summary>
        /// The path is a static field, so this redirects every instance. LoadConfig still compares
        /// against the last recorded write time, so the new file is parsed only if its write time
        /// is later than that recorded value.
        /// </summary>
        protected void SetConfigFilePath(string path)
        {
            _configFilePath = path;
        }

        #region Private Properties

        /// <summary>
        /// ConfigFileModificationTime - Return the last modification time for the config file.
        /// </summary>
        private DateTime ConfigFileModificationTime
        {
            // MinValue for a missing file can never be later than the recorded time, so LoadConfig
            // leaves the cache holding the last loaded content rather than clearing it.
            get
            {
                if (ConfigFileExists)
                {
                    return File.GetLastWriteTime(ConfigFilePath);
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// ConfigFilePath - The full path and file name for the configuration file.
        /// </summary>
        private string ConfigFilePath
        {
            get
            {
                // The default path is computed lazily and stored in the static field. If the
                // lookup throws, the field stays empty and the lookup is tried again on the next
                // access.
                if (String.IsNullOrEmpty(_configFilePath))
                {
                    try
                    {
                        // Builds the path under the common application data folder, with the
                        // separator before the file name added by hand rather than through
                        // Path.Combine.
                        _configFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Keysight\Keysight IO Libraries", @"DeviceIO") + @"\" + _cfgXmlFileName;
                    }
                    catch
                    {
                        // Catch all exceptions. On Linux, the GetFolderPath() API works differently and does not use FileIOPermission, so it can't be caught as a FileIOPermission exception.
                        // The exception being thrown, ArgumentException, is ok, so just swallow all exceptions.
                    }
                }
                return _configFilePath;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// LoadConfig - Load the DeviceIO config from the file based on the value of ConfigFilePath.
        /// </summary>
        private void LoadConfig()
        {
            // The lock keeps two threads from parsing at the same time and makes the write-time
            // check and the four field assignments one step, so a second caller waits and then
            // sees the updated timestamp instead of parsing the file again.
            lock (_configLock)
            {
            DateTime modificationTime = ConfigFileModificationTime;
            // For example, on the first call the recorded time is MinValue, and a file written at
            // time T is later, so it is parsed and T is recorded. Later calls with the file still
            // at T skip parsing until the file is written again.
            if (_lastConfigFileModificationTime < modificationTime)
            {
                try
                {
                    XDocument configDoc = XDocument.Load(ConfigFilePath);
                    if (configDoc != null)
                    {
                        // Each extractor handles its own missing section by returning an empty
                        // list, so a section removed from the file clears the matching cache
                        // instead of leaving old entries.
                        _vxi11Interfaces = GetVxi11InterfacesFromConfig(configDoc);
                        _gpibPciInterfaces = GetGpibPciInterfacesFromConfig(configDoc);
                        _localhostDevices = GetLocalhostDeviceFromConfig(configDoc);
                        _suppressVersionUpdateChecks = GetDORBELIOUpdateChecksDisabledFromConfig(configDoc);
                    }
                }
                catch (Exception e)
                {
                    mLogger.LogInformation(string.Format(": Error processing CDF config file {0}: {1}", _cfgXmlFileName, e.Message));
                }
                // The write time is recorded even when parsing threw, so a broken file is not
                // re-parsed on every call until it is written again. If an exception interrupts
                // the assignments, the fields set before it hold new data and the rest keep their
                // previous values.
                _lastConfigFileModificationTime = modificationTime;
            }
            }
        }

        /// <summary>
        /// GetVxi11InterfacesFromConfig - Get the list of VXI-11 interfaces from the Device I/O config file.
        /// </summary>
        /// <param name="configDoc">DeviceIO.config document</param>
        /// <returns>List of VXI-11 interfaces</returns>
        private List<ModelInterface> GetVxi11InterfacesFromConfig(XDocument configDoc)
        {
            // Builds one VXI-11 server interface from each Interface element and keeps only some
            // of them, based on the filter below.
            List<ModelInterface> interfaces = new List<ModelInterface>();
            List<Dictionary<string, string>> elementAttributesList = GetElementsFromConfig(configDoc, _vxi11InterfacesTag, _interfaceElementName);
            foreach (Dictionary<string, string> elementAttributes in elementAttributesList)
            {
                ModelInterfaceVxi11Server newInterface = new ModelInterfaceVxi11Server();
                foreach (String key in elementAttributes.Keys)
                {
                    // Attribute names are lower-cased before matching, so "BusAddr" and "busaddr"
                    // are treated alike; attributes not listed here are ignored.
                    switch (key.ToLower())
                    {
                        case "intfsection":
                            newInterface.IntfSection = elementAttributes[key];
                            break;
                        case "busaddr":
                            // ParseInt tries decimal first and then hexadecimal, so "12" gives 12,
                            // "1F" gives 31, and an unparsable value gives -1.
                            newInterface.BusAddress = ParseInt(elementAttributes[key], -1);
                            break;
                        case "discoverable":
                            newInterface.DeviceDiscoveryEnabled = ParseBool(elementAttributes[key], false);
                            break;
                        case "friendlyname":
                            newInterface.FriendlyName = elementAttributes[key];
                            break;
                        case "hidden":
                            newInterface.Hidden = ParseBool(elementAttributes[key], false);
                            break;
                        case "interface":
                            newInterface.TulipDriverName = elementAttributes[key];
                            break;
                        case "log_errors":
                            newInterface.LogErrors = ParseInt(elementAttributes[key], 0);
                            break;
                        case "lu":
                            newInterface.LogicalUnit = elementAttributes[key];
                            break;
                        case "name":
                            newInterface.SiclInterfaceId = elementAttributes[key];
                            break;
                        case "multiinst":
                            newInterface.MultiInst = ParseInt(elementAttributes[key], 0);
                            break;
                        case "visaname":
                            newInterface.VisaInterfaceId = elementAttributes[key];
                            break;
                        default:
                            break;
                    }
                }
                // Only interfaces whose name contains "inst", "gpib" or "hpib" in any case are
                // kept, so "gpib0" and "hpib7" are listed while an interface named "COM1" is
                // dropped.
                if ( (newInterface.SiclInterfaceId.ToLower().IndexOf("inst") >= 0) ||
                     (newInterface.SiclInterfaceId.ToLower().IndexOf("gpib") >= 0) ||
                     (newInterface.SiclInterfaceId.ToLower().IndexOf("hpib") >= 0) )
                {
                    interfaces.Add(newInterface);
                }
            }

            return interfaces;
        }

        /// <summary>
        /// GetGpibPciInterfacesFromConfig - Get the list of GPIB PCI interfaces from the Device I/O config file.
        /// </summary>
        /// <param name="configDoc">DeviceIO.config document</param>
        /// <returns>List of GPIB PCI interfaces</returns>
        private List<ModelInterface> GetGpibPciInterfacesFromConfig(XDocument configDoc)
        {
            List<ModelInterface> interfaces = new List<ModelInterface>();
            List<Dictionary<string, string>> elementAttributesList = GetElementsFromConfig(configDoc, _gpibPciInterfacesTag, _interfaceElementName);
            foreach (Dictionary<string, string> elementAttributes in elementAttributesList)
            {
                // Defaults are set before the attributes are read, so an element without
                // staticallydefined or lu attributes still ends up statically defined with logical
                // unit "7".
                ModelInterfaceGpibPci newInterface = new ModelInterfaceGpibPci();
                newInterface.StaticallyDefined = true;
                newInterface.LogicalUnit = "7";
                foreach (String key in elementAttributes.Keys)
                {
                    switch (key.ToLower())
                    {
                        case "pnpvid":
                            newInterface.PNPvid = ParseInt(elementAttributes[key], -1);
                            break;
                        case "pnpmodel":
                            newInterface.PNPmodel = ParseInt(elementAttributes[key], -1);
                            break;
                        case "pnpsn":
                            // Serial numbers are parsed as unsigned so that all 32 bits fit; a
                            // hexadecimal value such as "FFFFFFFE" is accepted, and an unparsable
                            // one gives uint.MaxValue.
                            newInterface.PNPsn = ParseUInt(elementAttributes[key], uint.MaxValue);
                            break;
                        case "pnpsecid":
                            newInterface.PNPsecId = ParseInt(elementAttributes[key], -1);
                            break;
                        case "pnpprefix":
                            newInterface.PNPprefix = ParseInt(elementAttributes[key], -1);
                            break;
                        case "discoverable":
                            newInterface.DeviceDiscoveryEnabled = ParseBool(elementAttributes[key], false);
                            break;
                        case "hidden":
                            newInterface.Hidden = ParseBool(elementAttributes[key], false);
                            break;
                        case "lu":
                            newInterface.LogicalUnit = elementAttributes[key];
                            break;
                        case "systemcontroller":
                            newInterface.SystemController = ParseBool(elementAttributes[key], false);
                            break;
                        case "autodiscoverdevices":
                            newInterface.AutoDiscoverDevices = ParseBool(elementAttributes[key], false);
                            break;
                        case "staticallydefined":
                            // Unlike the other flags, an unparsable value here falls back to true,
                            // which matches the default set above.
                            newInterface.StaticallyDefined = ParseBool(elementAttributes[key], true);
                            break;
                        case "name":
                            newInterface.SiclInterfaceId = elementAttributes[key];
                            break;
                        case "visaname":
                            newInterface.VisaInterfaceId = elementAttributes[key];
                            break;
                        case "atndelay":
                            newInterface.AtnDelay = ParseInt(elementAttributes[key], 0);
                            break;
                        default:
                            break;
                    }
                }
                // This filter is narrower than the VXI-11 one: only names containing "gpib" are
                // kept, so an entry named "hpib7" is dropped here.
                if (newInterface.SiclInterfaceId.ToLower().IndexOf("gpib") >= 0)
                {
                    interfaces.Add(newInterface);
                }
            }

            return interfaces;
        }

        /// <summary>
        /// GetLocalhostDeviceFromConfig - Get the list of localhost devices from the Device I/O config file.
        /// </summary>
        /// <param name="configDoc">DeviceIO.config document</param>
        /// <returns>List of localhost devices</returns>
        private List<ModelDevice> GetLocalhostDeviceFromConfig(XDocument configDoc)
        {
            List<ModelDevice> devices = new List<ModelDevice>();
            List<Dictionary<string, string>> elementAttributesList = GetElementsFromConfig(configDoc, _localhostDevicesTag, _deviceElementName);
            foreach (Dictionary<string, string> elementAttributes in elementAttributesList)
            {
                // Every Device element becomes one device bound to localhost and marked as
                // favorite, auto-identified and statically defined; only the remotename,
                // manufacturer, model and serialnumber attributes are read from the element.
                ModelDeviceTcpip newDevice = new ModelDeviceTcpip();
                newDevice.StaticallyDefined = true;
                newDevice.FavoriteConnection = true;
                newDevice.AutoIdentify = true;
                newDevice.HostName = "localhost";
                newDevice.DetailsSource = ModelDeviceTcpip.DetailsSourceDeviceIOConfig;

                foreach (String key in elementAttributes.Keys)
                {
                    switch (key.ToLower())
                    {
                        case "remotename":
                            {
                                string remoteName = elementAttributes[key];
                                int port = 5025;
                                // Cases are tried in order. Empty or exactly "inst" in any case
                                // gives "inst0" over VXI-11. A value that contains lower-case
                                // "inst", such as "inst1", is kept as VXI-11. A value that
                                // contains lower-case "hislip" uses HiSLIP on port 4880, and a
                                // bare "hislip" becomes "hislip0". A number such as "5025" selects
                                // a socket on that port. Contains is case-sensitive while Equals
                                // is not, so "INST1" matches none of the keyword cases.
                                if (String.IsNullOrEmpty(remoteName) || remoteName.Equals(_vxi11RemoteNameKeyword, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    newDevice.RemoteName = _vxi11RemoteNameKeyword + "0";
                                    newDevice.Protocol = LxiMdnsServiceType.Vxi11.ToString();
                                }
                                else if (remoteName.Contains(_vxi11RemoteNameKeyword))
                                {
                                    newDevice.RemoteName = remoteName;
                                    newDevice.Protocol = LxiMdnsServiceType.Vxi11.ToString();
                                }
                                else if (remoteName.Contains(_hislipRemoteNameKeyword))
                                {
                                    if (remoteName.Equals(_hislipRemoteNameKeyword, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        newDevice.RemoteName = _hislipRemoteNameKeyword + "0";
                                    }
                                    else
                                    {
                                        newDevice.RemoteName = remoteName;
                                    }
                                    // HiSLIP always gets port 4880 here, whatever number the
                                    // remote name carries.
                                    newDevice.Protocol = LxiMdnsServiceType.IVICOMHiSLIP.ToString();
                                    newDevice.Port = 4880;
                                }
                                else if (Int32.TryParse(remoteName, out port))
                                {
                                    // Only the protocol and port are set here; the remote name is
                                    // left as the device already had it.
                                    newDevice.Protocol = LxiMdnsServiceType.VisaSocket.ToString();
                                    newDevice.Port = port;
                                }
                                break;
                            }
                        case "manufacturer":
                            newDevice.Manufacturer = elementAttributes[key];
                            break;
                        case "model":
                            newDevice.ModelNumber = elementAttributes[key];
                            break;
                        case "serialnumber":
                            newDevice.SerialNumber = elementAttributes[key];
                            break;
                        default:
                            break;
                    }
                }
                // An element with no remotename attribute, or one whose value matched no case
                // above, such as "foo", falls back to VXI-11 "inst0" with port 0. No device is
                // filtered out.
                if (String.IsNullOrEmpty(newDevice.RemoteName) || String.IsNullOrEmpty(newDevice.Protocol))
                {
                    newDevice.RemoteName = _vxi11RemoteNameKeyword + "0";
                    newDevice.Protocol = LxiMdnsServiceType.Vxi11.ToString();
                    newDevice.Port = 0;
                }
                devices.Add(newDevice);
            }

            return devices;
        }

        
        /// <summary>
        /// Returns true only when the DORBELIOUpdate element contains a
        /// DORBELIOUpdateChecksDisabled element whose text parses to a positive number. Element
        /// names are matched exactly, including case. For example, "1" and "true" give true, while
        /// "0", "no" or a missing element give false.
        /// </summary>
        private bool GetDORBELIOUpdateChecksDisabledFromConfig(XDocument configDoc)
        {
            if (configDoc == null) return false;

            XElement rootElement = configDoc.Root.Element("DORBELIOUpdate");
            if (rootElement == null) return false;

             XElement iolSuppressionElement = rootElement.Element("DORBELIOUpdateChecksDisabled"); 
             if (iolSuppressionElement == null) return false;

             return ParseBool(iolSuppressionElement.Value, false);
        }

        /// <summary>
        /// Turns each child of the named section into a dictionary from attribute name to value.
        /// Children whose name is not elementName, compared case-insensitively, are logged and
        /// skipped. The section tag itself is matched with exact case.
        /// </summary>
        private List<Dictionary<string, string>> GetElementsFromConfig(XDocument configDoc, string rootTag, string elementName)
        {
            List<Dictionary<string, string>> elementAttributesList = new List<Dictionary<string, string>>();
            if (configDoc == null)
            {
                return elementAttributesList;
            }

            try
            {
                XElement rootElement = configDoc.Root.Element(rootTag);
                if (rootElement == null)
                {
                    // A missing section is logged and yields an empty list; it does not count as
                    // an error.
                    mLogger.LogInformation(string.Format("Missing section <{0}> in file '{1}'", rootTag, _cfgXmlFileName));
                    return elementAttributesList;
                }
                IEnumerable<XElement> elements = rootElement.Elements();
                if (elements == null)
                {
                    return elementAttributesList;
                }

                foreach (var element in elements)
                {
                    if (element != null)
                    {
                        if (element.Name.ToString().Equals(elementName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            IEnumerable<XAttribute> attributes = element.Attributes();
                            if (attributes != null)
                            {
                                Dictionary<string, string> attributeMap = new Dictionary<string, string>();
                                foreach (var attribute in attributes)
                                {
                                    // Attribute names within one XML element are unique, so Add
                                    // does not meet a duplicate key here.
                                    attributeMap.Add(attribute.Name.ToString(), attribute.Value);
                                }
                                elementAttributesList.Add(attributeMap);
                            }
                        }
                        else
                        {
                            mLogger.LogInformation(string.Format("Skipping '{0}' element in file '{1}. Expected '{2}'", element.Name.ToString(), _cfgXmlFileName, elementName));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception, the entries collected before it are still returned, so a
                // partial list can reach the cache.
                mLogger.LogInformation(string.Format("Error processing CDF config file: {0}", e.Message));
            }
            return elementAttributesList;
        }

        /// <summary>
        /// A null input yields an empty list, so callers never receive null.
        /// </summary>
        private List<ModelInterface> CopyList(List<ModelInterface> list)
        {
            List<ModelInterface> copy = new List<ModelInterface>();
            if (list != null)
            {
                copy.AddRange(list);
            }
            return copy;
        }

        private List<ModelDevice> CopyList(List<ModelDevice> list)
        {
            List<ModelDevice> copy = new List<ModelDevice>();
            if (list != null)
            {
                copy.AddRange(list);
            }
            return copy;
        }

        /// <summary>
        /// Tries, in order, decimal, hexadecimal, then the words true and false in any case, then
        /// the default. For example, "10" gives 10, "A" gives 10, " TRUE " gives 1, and "yes" gives
        /// the default. Hexadecimal input wraps around, so "FFFFFFFF" gives -1. The input must not
        /// be null; XML attribute and element values never are.
        /// </summary>
        private int ParseInt(string strValue, int defaultValue)
        {
            strValue = strValue.Trim();
            int intValue = defaultValue;
            try
            {
                intValue = Int32.Parse(strValue);
            }
            catch
            {
                try
                {
                    // Convert.ToInt32 with base 16 also accepts an optional "0x" prefix, so "0x1F"
                    // gives 31.
                    intValue = Convert.ToInt32(strValue, 16);
                }
                catch
                {
                    switch (strValue.ToLower())
                    {
                        case "true":
                            intValue = 1;
                            break;
                        case "false":
                            intValue = 0;
                            break;
                        default:
                            intValue = defaultValue;
                            break;
                    }
                }
            }

            return intValue;
        }

        /// <summary>
        /// Works the same way as ParseInt, but for unsigned values. A negative number such as "-1"
        /// fails both numeric attempts and falls through to the default.
        /// </summary>
        private uint ParseUInt(string strValue, uint defaultValue)
        {
            strValue = strValue.Trim();
            uint intValue = defaultValue;
            try
            {
                intValue = UInt32.Parse(strValue);
            }
            catch
            {
                try
                {
                    intValue = Convert.ToUInt32(strValue, 16);
                }
                catch
                {
                    switch (strValue.ToLower())
                    {
                        case "true":
                            intValue = 1;
                            break;
                        case "false":
                            intValue = 0;
                            break;
                        default:
                            intValue = defaultValue;
                            break;
                    }
                }
            }

            return intValue;
        }


        /// <summary>
        /// Any positive number counts as true. For example, "2" gives true, while "0" and "-1" give
        /// false. The default is passed as 1 or 0, so an unparsable value gives back the caller's
        /// default.
        /// </summary>
        private bool ParseBool(string strValue, bool defaultValue)
        {
            int defVal = (defaultValue ? 1 : 0);
            return (ParseInt(strValue, defVal) > 0);
        }

        #endregion

        #region Private Members

        private static string _cfgXmlFileName = "DeviceIO.config";

        /// <summary>
        /// Shared by every instance; it is empty until the default path is computed or
        /// SetConfigFilePath supplies one.
        /// </summary>
        private static string _configFilePath = String.Empty;
        private static string _vxi11InterfacesTag = "VXI-11Interfaces";
        private static string _gpibPciInterfacesTag = "GPIBPciInterfaces";
        private static string _localhostDevicesTag = "LocalhostDevices";
        private static string _interfaceElementName = "Interface";
        private static string _deviceElementName = "Device";
        private static string _vxi11RemoteNameKeyword = "inst";
        private static string _hislipRemoteNameKeyword = "hislip";
        /// <summary>
        /// Starts at MinValue so the first LoadConfig call after the file appears always parses it.
        /// </summary>
        private static DateTime _lastConfigFileModificationTime = DateTime.MinValue;
        /// <summary>
        /// Guards only the reload in LoadConfig; SetAttribute and GetAttribute read and write the
        /// file without taking it.
        /// </summary>
        private static readonly object _configLock = new object();
        /// <summary>
        /// These start as empty lists so getters called before any successful load return empty
        /// lists rather than null.
        /// </summary>
        private static List<ModelInterface> _vxi11Interfaces = new List<ModelInterface>();
        private static List<ModelInterface> _gpibPciInterfaces = new List<ModelInterface>();
        private static List<ModelDevice> _localhostDevices = new List<ModelDevice>();
        private static bool _suppressVersionUpdateChecks = false;

        private System.IServiceProvider _container;
        private ILogger mLogger;

        #endregion
    }
}
