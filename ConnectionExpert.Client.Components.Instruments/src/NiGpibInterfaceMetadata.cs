/*
 * Plain metadata for a GPIB interface: a bus address, a system-controller flag, and the addresses
 * already in use, held as lists of integers.
 */
using ConnectionExpert.Client.InstrumentShared;
using System.Collections.Generic;


namespace ConnectionExpert.Client.Components.Instruments
{
    public class NiGpibInterfaceMetadata : InstrumentMetadata
    {
        public string BusAddress { get; set; }
        public bool SystemController { get; set; }
        public List<List<int>> UsedAddressesOnThisInterface { get; set; }
    }
}
