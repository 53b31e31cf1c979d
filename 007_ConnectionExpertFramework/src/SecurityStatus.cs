namespace ConnectionExpert.Framework
{
  public enum SecurityStatus
  {
    None,
    Locked,
    Unlocked
  }
}
