namespace ConnectionExpert.Framework
{
  /// <summary>
  /// VISA Resource instrument types
  /// </summary>
  public enum VisaResourceClass
  {
    unknown,
    INSTR,
    MEMACC,
    INTFC,
    BACKPLANE,
    SOCKET,
    SERVANT
  }
}
