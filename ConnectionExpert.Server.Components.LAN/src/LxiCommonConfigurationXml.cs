using System;
using System.Xml;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Components.LAN
{
	/***********************************************************************************************
	 *  Class for working with the Common Configuration XML file on the instrument's web server.
	 * 
	 *  Exposes relevant properties and values for use with the Instrument Explorer instrument
	 *  discovery and identification mechanisms.
	 *  
	 *  Provides XML namespace-ignoring parsing of the XML data.
	 *  
	 *  The instrument address and timeout must be passed to the GetCommonConfiguration() method.
	 *  
	 *  The address may be in URL form (http://255.255.255.255:80) or in just IP address form 
	 *  (255.255.255.255:80).
	 *  
	 *  The timeout may be zero to indicate no timeout, or a positive millisecond timeout for requests.
	 * 
	 ***********************************************************************************************/
    public class LxiCommonConfigurationXml : LxiXmlBase
    {
        #region constants ...
        private const string CommConfigPathDefault = "/lxi/common-configuration"; 
        #endregion constants ...
        public bool UnsecureMode { get { return _unsecureMode; } }
        public bool SupportSecurity { get { return _supportSecurity; } }

        private bool _unsecureMode = true;
        private bool _supportSecurity = false;

        public static LxiCommonConfigurationXml GetCommonConfiguration(string path, int timeout)
        {
            if (timeout < 1 || timeout > MAX_REQUEST_TIMEOUT)
            {
                timeout = DEFAULT_REQUEST_TIMEOUT;
            }

            string infoUrl = MakeInfoUrl(path, CommConfigPathDefault);
            

            LxiCommonConfigurationXml lxiInfo = new LxiCommonConfigurationXml();
            string xmlString = lxiInfo.FetchXmlFile(infoUrl, timeout);

            if (string.IsNullOrEmpty(xmlString))
            {
                return null;
            }

            lxiInfo.ProcessXml(xmlString);
            lxiInfo.SetProperties(xmlString);

            return lxiInfo;
        }
        void SetProperties(string xmlString)
        {
            try
            {
                XmlNode meta = GetNode(_rootNode, "Interface");
                _supportSecurity = meta.Attributes["LxiConformant"].Value.Contains("LXI Security");
                _unsecureMode = meta.Attributes["unsecureMode"].Value.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }
            catch (Exception)
            {
            }
        }
    }
}
