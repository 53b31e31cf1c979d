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
    /// <param name="fileName">The file that does not exist.</param>
    /// <returns>System.String.</returns>
    internal static string FormatError_FileNotFound(object fileName)
    {
      return string.Format(CultureInfo.CurrentCulture, GetString("Error_FileNotFound"), fileName);
    }

    /// <summary>
    /// Formats the error_ JSON parse error.
    /// </summary>
    /// <param name="message">The parse error message.</param>
    /// <param name="lineNumber">The line of the error.</param>
    /// <returns>System.String.</returns>
    internal static string FormatError_JSONParseError(object message, object lineNumber)
    {
      return string.Format(CultureInfo.CurrentCulture, GetString("Error_JSONParseError"), message, lineNumber);
    }

    /// <summary>
    /// Formats the error_ key is duplicated.
    /// </summary>
    /// <param name="key">The duplicated key.</param>
    /// <returns>System.String.</returns>
    internal static string FormatError_KeyIsDuplicated(object key)
    {
      return string.Format(CultureInfo.CurrentCulture, GetString("Error_KeyIsDuplicated"), key);
    }

    /// <summary>
    /// Formats the error_ unsupported JSON token.
    /// </summary>
    /// <param name="token">The unsupported token.</param>
    /// <param name="path">The JSON path of the token.</param>
    /// <param name="lineNumber">The line of the token.</param>
    /// <param name="linePosition">The position of the token in its line.</param>
    /// <returns>System.String.</returns>
    internal static string FormatError_UnsupportedJSONToken(object token, object path, object lineNumber, object linePosition)
    {
      return string.Format(CultureInfo.CurrentCulture, GetString("Error_UnsupportedJSONToken"), token, path, lineNumber, linePosition);
    }

    #endregion
  }
}
