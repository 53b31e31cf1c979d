/*
 * Plain settings for a VXI interface: VME bus timing and request level, extended memory use,
 * external clock and trigger settings, cage ids and a resource manager delay. It has no logic of
 * its own.
 */
using ConnectionExpert.Client.InstrumentShared;



namespace ConnectionExpert.Client.Components.Instruments
{
    public class VxiFirewireInterfaceMetadata : InstrumentMetadata
    {
        public string VmeBto { get; set; }
        public string VmeBusReqLvl { get; set; }
        public bool UseAllExtendedMem { get; set; }
        public bool ExtClockEnable { get; set; }
        public double ExtTrigInLevel { get; set; }
        public string ExtTrigInLogicFamily { get; set; }
        public string ExtTrigOutPolarity { get; set; }
        public string ExtTrigInPolarity { get; set; }
        public string CageIdLo { get; set; }
        public string CageIdHi { get; set; }
        public int RsrcMngrDelay { get; set; }
    }
}
