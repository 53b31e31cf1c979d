using System.Collections.Generic;

namespace ConnectionExpert.Framework
{
  /// <summary>
  /// Key/value metadata as it travels between client and server.
  /// </summary>
  public interface IMetaDictionary : IDictionary<string, object>
  {
    T GetProperty<T>(string name);
  }
}
