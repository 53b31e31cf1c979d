/*
 * Holds one access record: the process name and its access time.
 */
using System;

namespace ConnectionExpert.VisaUsageMonitor
{
    class ConnectivityUsageModel
    {
        public string ProcessName { get; set; }

        public DateTime AccessTime { get; set; }
    }
}
