using System;
namespace Keysight.GartaLin.Connectivity.MdnsBrowser
{
    [Flags]
    public enum LxiMdnsServiceType
    {
        None = 0,
        Address = 0x1,
        Lxi = 0x2,
        Http = 0x4,
        ScpiRaw = 0x8,
        ScpiTelnet = 0x10,
        Vxi11 = 0x20,
        ScpiRawControl = 0x40,
        HISlip = 0x80
    }
}
