/*
 * Per-interface discovery settings keyed by PersistentId; a new instance defaults to an empty id
 * with all three flags enabled.
 */
namespace ConnectionExpert.Client.Components.Instruments
{
    public class InterfaceDiscoveryInfoModel
    {
        public string PersistentId { get; set; } = string.Empty;

        public bool AutoDiscovery { get; set; } = true;

        public bool ExplicitUserAutoPollOverride { get; set; } = true;

        public bool AutoScan { get; set; } = true;
    }
}
