/*
 * Configuration key strings that ConfigurationExtensions reads for discovery timing, registry path
 * and default memory usage.
 */
namespace ConnectionExpert.Server.Components.VxiFirewire
{
    public sealed class ConfigurationNames
    {
        public const string TimedDiscoveryVxiFirewireMs = "VxiFirewire.TimedDiscoveryMs";

        public const string VxiFirewireRegistryPath = "VxiFirewire.Registry_Path";

        public const string DefaultA2432MemUsage = "VxiFirewire.DefaultA2432MemUsage";

    }
}
