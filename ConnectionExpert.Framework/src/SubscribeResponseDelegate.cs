namespace ConnectionExpert.Framework
{
  /// <summary>
  /// Because not every bus will be using NSubscribyDDS, this delegate is created to
  /// act aas a single callback.
  /// </summary>
  /// <param name="topic"></param>
  /// <param name="body"></param>
  public delegate void SubscribeResponseDelegate(string topic, IResponseBody body);
}
