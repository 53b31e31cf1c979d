namespace ConnectionExpert.Framework.Internal
{
  /// <summary>
  /// Class Constants.
  /// </summary>
  internal class Constants
  {
    /// <summary>
    /// The key delimiter
    /// </summary>
    public static readonly string KeyDelimiter = ":";
  }
}
