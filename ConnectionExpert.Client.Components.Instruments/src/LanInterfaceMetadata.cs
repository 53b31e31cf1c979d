/*
 * Interface-level record extending InstrumentMetadata with LAN timeout, delta, SICL infinity,
 * protocol, error-logging and dependents fields; it holds data only.
 */
using ConnectionExpert.Client.InstrumentShared;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class LanInterfaceMetadata : InstrumentMetadata
    {
        public int ConnectTimeoutMs { get; set; }

        public int lan_delta { get; set; }

        public int LanDeltaMs { get; set; }

        public int sicl_infinity { get; set; }

        public string lanProtocol { get; set; }

        public bool log_errors { get; set; }

        public bool HasDependents { get; set; }

        public string Dependents { get; set; }
    }
}
