using BusinessLayer.Utils;

namespace BusinessLayer.Tables
{
  /// <summary>
  /// Factory for two-part keys; it also inherits the single-string CreateKey from IFactory.
  /// </summary>
  internal interface ICompositeFactory<TFirst, TSecond> : IFactory<Pair<TFirst, TSecond>>
  {
    /// <summary>
    /// Creates a <see cref="Pair{TFirst,TSecond}"/>.
    /// </summary>
    /// <param name="first">First element.</param>
    /// <param name="second">Second element.</param>
    /// <returns>New <see cref="Pair{TFirst,TSecond}"/>.</returns>
    Pair<TFirst, TSecond> CreateKey(TFirst first, TSecond second);
  }
}
