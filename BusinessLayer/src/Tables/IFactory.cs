namespace BusinessLayer.Tables
{
  /// <summary>
  /// Creates keys.
  /// </summary>
  internal interface IFactory<TResult>
  {
    /// <summary>
    /// Creates a key.
    /// </summary>
    /// <param name="key">Key (generally String).</param>
    /// <returns>Key.</returns>
    TResult CreateKey(string key);
  }
}
