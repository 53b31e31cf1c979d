using System;
using System.Collections;
using System.Collections.Generic;
using ConnectionExpert.Framework.Internal;

namespace ConnectionExpert.Framework
{
  /// <summary>
  /// Class MetaDictionary.
  /// </summary>
  /// <seealso cref="System.Collections.Generic.Dictionary{System.String,System.Object}" />
  /// <seealso cref="ConnectionExpert.Framework.IMetaDictionary" />
  public class MetaDictionary : Dictionary<string, object>, IMetaDictionary
  {
    private static IDictionary<Type, Func<string, object>> DefaultConverters = new Dictionary<Type, Func<string, object>>();    

    static MetaDictionary()
    {
      DefaultConverters[typeof(Boolean)] = delegate(string data)
      {
        bool result = false;
        Boolean.TryParse(data, out result);
        return result;
      };

      DefaultConverters[typeof(string)] = delegate(string data)
      {
        return data;
      };

      DefaultConverters[typeof(int)] = delegate(string data)
      {
        int result;
        int.TryParse(data, out result);
        return result;
      };

      DefaultConverters[typeof(long)] = delegate(string data)
      {
        long result;
        long.TryParse(data, out result);
        return result;
      };

      DefaultConverters[typeof(double)] = delegate(string data)
      {
        double result;
        double.TryParse(data, out result);
        return result;
      };
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MetaDictionary" /> class.
    /// </summary>
    public MetaDictionary()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MetaDictionary" /> class.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <exception cref="System.ArgumentNullException">dictionary</exception>
    public MetaDictionary(IDictionary<string, object> dictionary)
    {
      if (dictionary == null)
      {
        throw new ArgumentNullException("dictionary");
      }

      foreach (var key in dictionary.Keys)
      {
        this[key] = dictionary[key];
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MetaDictionary" /> class.
    /// </summary>
    /// <param name="dictionary">The dictionary.</param>
    /// <exception cref="System.ArgumentNullException">dictionary</exception>
    public MetaDictionary(IDictionary dictionary)
    {
      if (dictionary == null)
      {
        throw new ArgumentNullException("dictionary");
      }

      this.Add(dictionary);
    }

    /// <summary>
    /// Add a dictionary to MetaDictionary.
    /// <paramref name="dictionary"/>
    /// </summary>
    public void Add(IDictionary dictionary)
    {
      if (dictionary == null)
      {
        throw new System.ArgumentNullException("dictionary");
      }

      foreach (var key in dictionary.Keys)
      {
        if (key is string)
        {
          this[(string)key] = dictionary[key];
        }
      }
    }

    /// <summary>
    /// Gets the property.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="name">The name.</param>
    /// <returns></returns>
    public T GetProperty<T>(string name)
    {
      object value;

      this.TryGetValue(name, out value);

      var result = value as string;
      if ((result != null) && DefaultConverters.ContainsKey(typeof(T)))
      {
        return (T)DefaultConverters[typeof(T)](value.ToString());
      }

      if (value is T)
      {
        return (T)value;
      }
      else if (null != value)
      {
        return value.ToModel<T>();
      }

      return default(T);
    }
  }
}
