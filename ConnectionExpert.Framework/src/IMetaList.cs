using System.Collections.Generic;

namespace ConnectionExpert.Framework
{
  /// <summary>
  /// List of metadata values as it travels between client and server.
  /// </summary>
  public interface IMetaList : IList<object>
  {
    T GetProperty<T>(int index);
  }
}
