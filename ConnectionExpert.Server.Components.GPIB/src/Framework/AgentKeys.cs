// The IEEE-488 option tables of the GPIB interfaces (parallel-poll time, bus timing, IO timeout), shared by the GPIB
// agents (ConnectionExpert.Server.Components.RemoteGpib, ConnectionExpert.Server.Components.GpibPci, ConnectionExpert.Server.Components.GpibUsb) through this library. The agents keep the chosen entry as a string and read it back by its
// leading integer: as an index for the poll-time and timeout tables (so each entry starts with its index), as a value
// in ns for the timing table (searched from the end for the first entry not below it, so that table runs downwards).
// Defaults: the index the agents fall back to (poll time 0, timing 1, timeout 13).
namespace ConnectionExpert.Framework
{
    public static class AgentKeys
    {
        public static readonly string[] Keysight488PPollTimeRange =
        {
            "0 - 2 us", "1 - 10 us", "2 - 30 us", "3 - 100 us", "4 - 300 us", "5 - 1 ms", "6 - 3 ms", "7 - 10 ms", "8 - 30 ms", "9 - 100 ms", "10 - 300 ms", "11 - 1 s"
        };

        public static readonly string[] Keysight488TimingRange = { "2000 ns", "500 ns", "350 ns" };

        public static readonly string[] Keysight488TMORange =
        {
            "0 - none", "1 - 10 us", "2 - 30 us", "3 - 100 us", "4 - 300 us", "5 - 1 ms", "6 - 3 ms", "7 - 10 ms", "8 - 30 ms", "9 - 100 ms",
            "10 - 300 ms", "11 - 1 s", "12 - 3 s", "13 - 10 s", "14 - 30 s", "15 - 100 s", "16 - 300 s", "17 - 1000 s"
        };

        public static readonly string Keysight488PPollTime_default = Keysight488PPollTimeRange[0];
        public static readonly string Keysight488Timing_default = Keysight488TimingRange[1];
        public static readonly string Keysight488TMO_default = Keysight488TMORange[13];
    }
}
