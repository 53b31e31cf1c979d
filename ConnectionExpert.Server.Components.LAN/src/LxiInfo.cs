using System;

namespace ConnectionExpert.Server.Components.LAN
{
	/********************************************************************************
	 * This class is a class, which wraps up an HTTP request to an LXI instrument
	 * for the xml containing the instrument management information.  LxiInfo
	 * should have all the properties of an LXI web interface listed in the 
	 * 4.1 LXI Identification Schema. (v1.2)
	 ********************************************************************************/
    public class LxiInfo : ILxiInfo
	{
        private int _timeout = 10000;
        private string _infoPathOverride = string.Empty;

		#region Constructors ...
        public LxiInfo()
        {
        } 
		#endregion Constructors ...

		#region Public Properties ...
        public int Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        public string InfoPathOverride
        {
            get { return _infoPathOverride; }
            set { _infoPathOverride = value; }
        }

		#endregion Public Properties ...
		
		#region Public Methods ...
        public LxiInfoXml GetLxiInfo(string path)
        {
            string url = getInfoFullPath(path);
            if(String.IsNullOrEmpty(url))
                return null;

            return LxiInfoXml.LoadLxiInfo(url, Timeout);
        }
        public LxiInfoXml GetLxiSecurityInfo(string path)
        {
            string url = getInfoFullPath(path);
            if (String.IsNullOrEmpty(url))
                return null;

            return LxiInfoXml.LoadLxiSecurityInfo(url, Timeout);
        }

        public LxiCommonConfigurationXml GetCommonConfiguration(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return null; 
            }

            return LxiCommonConfigurationXml.GetCommonConfiguration(path, Timeout);
        }

        private string getInfoFullPath(string path)
        {
            //path is IP address
            if (String.IsNullOrEmpty(path))
                return null;

            if (Timeout <= 0)
                return null;

            string url = string.Empty;
            if (InfoPathOverride.Length > 0)
            {
                url = LxiXmlBase.MakeInfoUrl(path, InfoPathOverride);
            }
            else
            {
                url = LxiInfoXml.MakeInfoUrl(path);
            }
            return url;
        }

		#endregion Public Methods ..
	}
}
