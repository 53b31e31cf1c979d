/*
 * Reads the name of the discovery service that the client connects to from configuration, with a
 * built-in default.
 */
using Connectivity.Common;

namespace ConnectionExpert.Client.Components.Communication
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// 获取客户端系统连接核心的名称
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public static string GetDiscoveryServiceName(this IConfiguration configuration)
        {
            // If the CommunicationServerName key is absent, GetValue returns the fixed default
            // name instead of null.
            return configuration.GetValue("CommunicationServerName", "Connectivity.InstrumentDiscoveryService");
        }
    }
}
