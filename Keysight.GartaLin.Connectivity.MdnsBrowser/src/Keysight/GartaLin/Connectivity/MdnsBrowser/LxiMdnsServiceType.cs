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
        HISlip = 0x80,
        // The names the other folders use (ConnectionExpert.Server.Components.LAN, ConnectionExpert.Server.Components.LAN.Models, ConnectionExpert.Server.Components.SetupApiServer, ConnectionExpert.Server.Components.DeviceIoConfig). They are stored as strings (ToString), so each keeps
        // its own spelling and its own value. The IvI_Lxi_* flags and Lxi_Web_Service are browsed service types.
        IvI_Lxi_Instrument_Control_HTTP = 0x100,
        IvI_Lxi_Vxi11 = 0x200,
        IvI_Lxi_ScpiRaw = 0x400,
        IvI_Lxi_HiSlip = 0x800,
        Lxi_Web_Service = 0x1000,
        Scpi = 0x2000,
        HiSlip = 0x4000,
        LxiSocket = 0x8000,
        LxiHislip = 0x10000,
        VxiInst = 0x20000,
        VXI11 = 0x40000,
        HiSLIP = 0x80000,
        RawPhysical = 0x100000,
        Telnet = 0x200000,
        HISLIP = 0x400000,
        SOCKET = 0x800000,
        IVICOMHiSLIP = 0x1000000,
        VisaSocket = 0x2000000
    }
}
