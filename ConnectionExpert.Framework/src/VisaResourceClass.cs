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
    SERVANT,

    // Other spellings the agents use
    Instrument = INSTR,
    socket = SOCKET
  }
}
