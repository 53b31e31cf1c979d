using ConnectionExpert.Framework.Internal;

namespace ConnectionExpert.Framework
{
  /// <summary>
  /// Body of a reply or a published message.
  /// </summary>
  public interface IResponseBody
  {
    object Raw { get; }

    IMetaDictionary GetMetadata();

    T GetPropertyValue<T>(string name);
  }

  public static class ResponseBodyExtensions
  {
    /// <summary>
    /// Converts the body's metadata to a model.
    /// </summary>
    public static T GetModel<T>(this IResponseBody body)
    {
      if (body == null)
        throw new System.ArgumentNullException("body");

      var metadata = body.GetMetadata();
      return metadata == null ? default(T) : metadata.ToModel<T>();
    }
  }
}
