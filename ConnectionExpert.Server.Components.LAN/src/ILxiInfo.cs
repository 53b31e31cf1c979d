/*
 * Contract for reading LXI info, security info and common configuration as XML models, with
 * timeout and path-override settings.
 */
namespace ConnectionExpert.Server.Components.LAN
{
    public interface ILxiInfo
    {
        int Timeout { get; set; }
        
        string InfoPathOverride { get; set; }

        LxiInfoXml GetLxiInfo(string path);

        LxiInfoXml GetLxiSecurityInfo(string path);

        LxiCommonConfigurationXml GetCommonConfiguration(string path);        
    }
}
