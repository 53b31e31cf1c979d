using System;
using Newtonsoft.Json;

namespace ConnectionExpert.Framework.Internal
{
  /// <summary>
  /// Class ObjectExtensions.
  /// </summary>
  public static class ObjectExtensions
  {
    /// <summary>
    /// Converts to json.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <returns>System.String.</returns>
    /// <exception cref="System.ArgumentNullException">data</exception>
    public static string ToJson(this object data)
    {
      if (data == null)
      {
        throw new ArgumentNullException("data");
      }

      return JsonConvert.SerializeObject(data, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
    }

    /// <summary>
    /// Converts to model.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="argMap">The arg map.</param>
    /// <returns>T.</returns>
    public static T ToModel<T>(this object argMap)
    {
      try
      {
        return JsonConvert.DeserializeObject<T>(argMap.ToJson());
      }
      catch (Exception)
      {
        return default(T);
      }
    }

    /// <summary>
    /// Converts to the specified type.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="data">The data.</param>
    /// <returns>T.</returns>
    public static T ConvertTo<T>(this object data)
    {
      return JsonConvert.DeserializeObject<T>(data.ToJson());
    }
  }
}
