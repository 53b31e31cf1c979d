using Ivi.Visa.ConflictManager;

namespace ConnectionExpert.Server.Components.VisaConflict
{
    public enum VisaINTFType
    {
        VI_INTF_GPIB = 1,	//GPIB Interface
        VI_INTF_VXI = 2,		//VXIbus Interface
        VI_INTF_GPIB_VXI = 3,	//GPIB-VXI Interface
        VI_INTF_ASRL = 4,	//Serial Interface
        VI_INTF_PXI = 5,		//PXI Interface	
        VI_INTF_TCPIP = 6,	//TCP/IP Interface
        VI_INTF_USB = 7,	//USB Interface
        VI_UNKNOWN = -1,
    }
}
