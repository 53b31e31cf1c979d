/*
 * Holds the configuration key for the discovery interval.
 */
namespace ConnectionExpert.Server.Components.GpibPci
{
    public sealed class ConfigurationNames
    {
        public const string TimedDiscoveryGpibPciMs = "GpibPci.TimedDiscoveryMs";
    }

}
