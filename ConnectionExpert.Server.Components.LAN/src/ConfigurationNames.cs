/*
 * Key strings used by ConfigurationExtensions. Each key is used both for the IConfiguration lookup
 * and for the matching appSettings entry.
 */
namespace ConnectionExpert.Server.Components.LAN
{
    public sealed class ConfigurationNames
    {
        public const string AutoDiscoverDevicesTcpip = "Tcpip.AutoDiscoverDevices";
        public const string AutoPollForDevicesTcpip = "Tcpip.AutoPollForDevices";
        public const string TimedDiscoveryTcpipVxi11Ms = "TcpipVxi11.TimedDiscoveryMs";
        public const string TimedDiscoveryLocalHislipMs = "LocalHislip.TimedDiscoveryMs";
    }
}
