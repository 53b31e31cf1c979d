namespace ConnectionExpert.Framework
{
  /// <summary>
  /// VISA Interface Types
  /// </summary>
  public enum VisaInterfaceType
  {
    unknown,
    GPIB,
    USB,
    TCPIP,
    ASRL,
    VXI,
    GPIBVXI,
    RSIB,
    PXI,
    SOFTWARE,
    Sdi,
    CustomSdi,
    RemoteIoServer,

    // Other spellings the agents use for the same interface types
    Gpib = GPIB,
    GpibInterface = GPIB,
    GpibInstrument = GPIB,
    VisaRsrcGpib = GPIB,
    visaGpib = GPIB,
    VXI11Server = GPIB,
    VisaInterfaceGpibRemote = GPIB,
    Remote_GPIB = GPIB,
    Usb = USB,
    Tcpip = TCPIP,
    TcpipInstrument = TCPIP,
    VISAINTF_ASRL = ASRL,
    Remote = ASRL,
    Vxi = VXI,
    VxiFirewire = VXI,
    GpibVxiModule = GPIBVXI,
    Pxi = PXI
  }
}
