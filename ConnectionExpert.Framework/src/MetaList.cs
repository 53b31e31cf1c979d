using System;
using System.Collections;
using System.Collections.Generic;
using ConnectionExpert.Framework.Internal;

namespace ConnectionExpert.Framework
{
  /// <summary>
  /// Class MetaList.
  /// </summary>
  /// <seealso cref="System.Collections.Generic.List{System.Object}" />
  /// <seealso cref="ConnectionExpert.Framework.IMetaList" />
  public class MetaList : List<object>, IMetaList
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="MetaList"/> class.
    /// </summary>
    public MetaList()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MetaList"/> class.
    /// </summary>
    /// <param name="initialValue">The initial value.</param>
    /// <exception cref="System.ArgumentNullException">initialValue</exception>
    public MetaList(IEnumerable initialValue)
    {
      if (initialValue == null)
      {
        throw new ArgumentNullException("initialValue");
      }

      foreach (var item in initialValue)
      {
        this.Add(item);
      }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MetaList"/> class.
    /// </summary>
    /// <param name="initialValue">The initial value.</param>
    /// <exception cref="System.ArgumentNullException">initialValue</exception>
    public MetaList(ICollection initialValue)
    {
      if (initialValue == null)
      {
        throw new ArgumentNullException("initialValue");
      }

      foreach (var item in initialValue)
      {
        this.Add(item);
      }
    }

    /// <summary>
    /// Gets the property.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="index">The index.</param>
    /// <returns></returns>
    /// <exception cref="System.IndexOutOfRangeException"></exception>
    public T GetProperty<T>(int index)
    {
      if ((index < 0) || (index >= this.Count))
      {
        throw new IndexOutOfRangeException();
      }

      var data = this[index];
      if (null == data)
      {
        return default(T);
      }

      if (data is T)
      {
        return (T)data;
      }

      try
      {
        return (T)Convert.ChangeType(data, typeof(T));
      }
      catch (InvalidCastException)
      {
        return default(T);
      }
    }
  }
}
