namespace ConnectionExpert.Framework
{
  /// <summary>
  /// In-memory store of shared data.
  /// </summary>
  public interface IDataPool
  {
    T GetData<T>(string key);

    void SetData(string key, object value);
  }
}
