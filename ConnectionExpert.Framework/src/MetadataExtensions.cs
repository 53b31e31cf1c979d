using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ConnectionExpert.Framework.Internal;

namespace ConnectionExpert.Framework
{
  /// <summary>   
  /// Extensions methods of Metadata 
  /// </summary> 
  public static class MetadataExtensions
  { 
    private const string PrefixPipe = "|";

    /// <summary>
    /// Gets the deep keys.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <returns></returns>
    /// <exception cref="System.ArgumentNullException">data</exception>
    public static IEnumerable GetDeepKeys(this object data)
    {
      if (data == null)
      {
        throw new ArgumentNullException("data");
      }

      Action<object> disposeObjectIfDisposable = new Action<object>((object obj) =>
      {
        var disposableObj = obj as IDisposable;

        if (disposableObj != null)
        {
          disposableObj.Dispose();
        }
      });

      List<string> keys = new List<string>();

      if (data is IDictionary)
      {
        IDictionary dictionary = data as IDictionary;

        foreach (string optionKey in dictionary.Keys)
        {
          var childObject = dictionary[optionKey];

          if (childObject != null)
          {
            if (!childObject.GetType().IsArray && (childObject is IDictionary || childObject is IList))
            {
              string parentPrefix = optionKey + PrefixPipe;

              foreach (string childKey in childObject.GetDeepKeys())
              {
                keys.Add(parentPrefix + childKey);
              }
            }
            else
            {
              keys.Add(optionKey);
            }
          }
        }
      }
      else if (data is IList)
      {
        IList list = data as IList;

        for (int i = 0; i < list.Count; i++)
        {
          string optionKey = string.Empty + Convert.ToString(i, CultureInfo.InvariantCulture);
          var childObject = list[i];

          if (childObject != null && !childObject.GetType().IsArray && (childObject is IDictionary || childObject is IList))
          {
            string parentPrefix = optionKey + PrefixPipe;

            foreach (string childKey in childObject.GetDeepKeys())
            {
              string deepKey = parentPrefix + childKey;
              keys.Add(deepKey);
            }
          }
          else
          {
            keys.Add(optionKey);
          }
        }
      }

      return keys;
    }

    #region IMetaList 

    /// <summary>
    /// Gets a boolean parameter from the specified index.
    /// </summary>
    /// <param name="list">The list.</param>
    /// <param name="index">The index.</param>
    /// <returns></returns>
    public static bool GetBool(this IMetaList list, int index)
    {
      return list.GetProperty<bool>(index);
    }

    /// <summary>
    /// Gets a boolean parameter from the specified index.
    /// </summary>
    /// <param name="list">The list.</param>
    /// <param name="index">The index.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns></returns>
    public static bool GetBool(this IMetaList list, int index, bool defaultValue)
    {
      // Because some Python ICommandSets pass back "True" / "False" as strings, this
      // function correctly parses those as bools.
      var value = list.GetProperty<object>(index);
      bool result = false;

      if (value != null)
      {
        if (value is Boolean)
        {
          result = (bool)value;
        }
        else
        {
          if (!Boolean.TryParse(value.ToString(), out result))
          {
            result = defaultValue;
          }
        }
      }
      else
      {
        result = defaultValue;
      }

      return result;
    }

    /// <summary>
    /// Gets a string parameter from the specified index.
    /// </summary>
    /// <param name="list">The list.</param>
    /// <param name="index">The index.</param>
    /// <returns></returns>
    public static string GetString(this IMetaList list, int index)
    {
      return list.GetProperty<string>(index);
    }

    /// <summary>
    /// Gets a string parameter from the specified index.
    /// </summary>
    /// <param name="list">The list.</param>
    /// <param name="index">The index.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns></returns>
    public static string GetString(this IMetaList list, int index, string defaultValue)
    {
      string result = defaultValue;
      object value = list.GetProperty<object>(index);

      if (value != null && value is string)
      {
        result = (string)value;
      }
      else if (value != null)
      {
        result = value.ToString();
      }

      return result;
    }

    /// <summary>
    /// Gets an object from the specified index.
    /// </summary>
    /// <param name="list">The list.</param>
    /// <param name="index">The index.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns></returns>
    public static T Get<T>(this IMetaList list, int index, T defaultValue)
    {
      T value = list.GetProperty<T>(index);

      if (value != null && list[index] != null)
      {
        return value;
      }

      return defaultValue;
    }

    #endregion

    #region IMetaDictionary 

    /// <summary>
    /// Gets a string parameter from the specified key.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="key">The key.</param>
    /// <returns></returns>
    public static string GetString(this IMetaDictionary dictionary, string key)
    {
      var value = dictionary.GetProperty<object>(key);

      if (value == null)
      {
        return string.Empty;
      }

      if (value is string)
      {
        return (string)value;
      }

      return value.ToString();
    }


    /// <summary>
    /// Gets a string parameter from the specified key.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="key">The key.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns></returns>
    public static string GetString(this IMetaDictionary dictionary, string key, string defaultValue)
    {
      string result = defaultValue;
      string value = dictionary.GetProperty<string>(key);

      if (!string.IsNullOrEmpty(value))
      {
        result = value;
      }

      return result;
    }

    /// <summary>
    /// Gets a bool parameter from the specified key.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="key">The key.</param>
    /// <returns></returns>
    public static bool GetBool(this IMetaDictionary dictionary, string key)
    {
      return dictionary.GetProperty<bool>(key);
    }

    /// <summary>
    /// Gets a boolean parameter from the specified key.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="key">The key.</param>
    /// <param name="defaultValue">if set to <c>true</c> [default value].</param>
    /// <returns></returns>
    public static bool GetBool(this IMetaDictionary dictionary, string key, bool defaultValue)
    {
      bool result = defaultValue;

      object value = dictionary.GetProperty<object>(key);
      if (value != null && value is bool)
      {
        result = (bool)value;
      }

      if (value is string)
      {
        if (!Boolean.TryParse(value.ToString(), out result))
        {
          result = defaultValue;
        }
      }

      return result;
    }

    /// <summary>
    /// Gets an int parameter from the specified key.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="key">The key.</param>
    /// <returns></returns>
    public static int GetInt(this IMetaDictionary dictionary, string key)
    {
      return dictionary.GetProperty<int>(key);
    }

    /// <summary>
    /// Gets an integer parameter from the specified key.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="key">The key.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns></returns>
    public static int GetInt(this IMetaDictionary dictionary, string key, int defaultValue)
    {
      int result = defaultValue;

      object value = dictionary.GetProperty<object>(key);
      if (value != null && value is Int32)
      {
        result = (int)value;
      }
      else if (value is Int64)
      {
        result = Convert.ToInt32((long)value);
      }
      else if (value is string)
      {
        if (!Int32.TryParse(value.ToString(), out result))
        {
          result = defaultValue;
        }
      }

      return result;
    }

    /// <summary>
    /// Gets a MetaDictionary parameter from the specified key.  The value returned is a 
    /// Connection Expert Metadata value.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="key">The key.</param>
    /// <returns></returns>
    public static MetaDictionary GetMetadata(this IMetaDictionary dictionary, string key)
    {
      return dictionary.GetProperty<MetaDictionary>(key);
    }

    /// <summary>
    /// Gets a MetaDictionary parameter from the specified key.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="key">The key.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns></returns>
    public static MetaDictionary GetMetadata(this IMetaDictionary dictionary, string key, MetaDictionary defaultValue)
    {
      MetaDictionary result = defaultValue;

      MetaDictionary value = dictionary.GetProperty<MetaDictionary>(key);
      if (value != null && value is MetaDictionary)
      {
        result = value;
      }

      return result;
    }

    /// <summary>
    /// Gets a MetaList parameter from the specified key.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="key">The key.</param>
    /// <returns></returns>
    public static MetaList GetMetaList(this IMetaDictionary dictionary, string key)
    {
      return dictionary.GetProperty<MetaList>(key);
    }

    /// <summary>
    /// Gets a MetaList parameter from the specified key.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <param name="key">The key.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns></returns>
    public static MetaList GetMetaList(this IMetaDictionary dictionary, string key, MetaList defaultValue)
    {
      MetaList result = defaultValue;

      object value = dictionary.GetProperty<object>(key);
      if (value != null && value is MetaList)
      {
        result = value as MetaList;
      }

      return result;
    }

    /// <summary>
    /// Creates a dictionary structure with all the properties as key value pairs
    /// This will make it easier to deal with Fake property's missing values
    /// This will also be useful for filtering and validating properties
    /// </summary>
    /// <param name="data">The metadata.</param>
    /// <returns></returns>
    public static Dictionary<string, string> ToPropertyDictionary(this IMetaDictionary data)
    {
      Dictionary<string, string> newData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      foreach (object key in data.Keys)
      {
        string keyString = key.ToString();
        object item = data[keyString];
        newData.Add(keyString, item != null ? item.ToString() : string.Empty);
      }

      return newData;
    }

    /// <summary>
    /// Outputs a string of all the keys and values from an IMetaDictionary - this is mainly for debugging
    /// </summary>
    /// <param name="data">The metadata.</param>
    /// <returns>A description of an IMetaDictionary in text</returns>
    public static string ToDetails(this IMetaDictionary data)
    {
      if (data == null)
      {
        throw new ArgumentNullException("data");
      }

      System.Text.StringBuilder sb = new StringBuilder();
      sb.AppendLine(new string('=', 100));
      foreach (var kvp in data)
      {
        sb.AppendLine(string.Format("{0}: {1}", kvp.Key, kvp.Value));
      }

      sb.AppendLine(new string('=', 100));
      sb.AppendLine();
      return sb.ToString();
    }

    #endregion
  }
}
