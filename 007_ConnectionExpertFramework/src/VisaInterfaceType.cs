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
    SOFTWARE
  }
}
