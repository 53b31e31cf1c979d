namespace ConnectionExpert.Framework.Common
{
  /// <summary>
  /// String Value extension
  /// </summary>
  public static class ValueExtensions
  {
    /// <summary>
    /// Try parsing the string as an int
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static int TryParseToInt(this string value)
    {
      int result;
      int.TryParse(value, out result);
      return result;
    }

    /// <summary>
    /// Try parsing the string as a bool
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static bool TryParseToBool(this string value)
    {
      bool result;
      bool.TryParse(value, out result);
      return result;
    }
  }
}
