using System.Globalization;
using ConnectionExpert.Framework.Properties;

namespace ConnectionExpert.Framework.Internal
{
  internal class ResourceFormatter
  {
    /// <summary>
    /// Get the Resource string
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    internal static string GetString(string name)
    {
      return Resources.ResourceManager.GetString(name);
    }

    /// <summary>
    /// Get the Resource string with item names for placeholders formatting.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="formatterNames"></param>
    /// <returns></returns>
    internal static string GetString(string name, params string[] formatterNames)
    {
      var result = GetString(name);
      if (null != formatterNames)
      {
        for (int i = 0; i < formatterNames.Length; i++)
        {
          result = result.Replace("{" + formatterNames[i] + "}", "{" + i + "}");
        }
      }
      return result;
    }

    #region [ Placeholder formatting helper ]

    /// <summary>
    /// Formats the error_ file not found.
    /// </summary>
    /// <param name="p0">The p0.</param>
    /// <returns>System.String.</returns>
    internal static string FormatError_FileNotFound(object p0)
    {
      return string.Format(CultureInfo.CurrentCulture, GetString("Error_FileNotFound"), p0);
    }

    /// <summary>
    /// Formats the error_ JSON parse error.
    /// </summary>
    /// <param name="p0">The p0.</param>
    /// <param name="p1">The p1.</param>
    /// <returns>System.String.</returns>
    internal static string FormatError_JSONParseError(object p0, object p1)
    {
      return string.Format(CultureInfo.CurrentCulture, GetString("Error_JSONParseError"), p0, p1);
    }

    /// <summary>
    /// Formats the error_ key is duplicated.
    /// </summary>
    /// <param name="p0">The p0.</param>
    /// <returns>System.String.</returns>
    internal static string FormatError_KeyIsDuplicated(object p0)
    {
      return string.Format(CultureInfo.CurrentCulture, GetString("Error_KeyIsDuplicated"), p0);
    }

    /// <summary>
    /// Formats the error_ unsupported JSON token.
    /// </summary>
    /// <param name="p0">The p0.</param>
    /// <param name="p1">The p1.</param>
    /// <param name="p2">The p2.</param>
    /// <param name="p3">The p3.</param>
    /// <returns>System.String.</returns>
    internal static string FormatError_UnsupportedJSONToken(object p0, object p1, object p2, object p3)
    {
      return string.Format(CultureInfo.CurrentCulture, GetString("Error_UnsupportedJSONToken"), p0, p1, p2, p3);
    }

    #endregion
  }
}
