/*
 * Parses string keys to int; int.Parse throws on non-numeric or out-of-range text.
 */
namespace BusinessLayer.Tables.Factories
{
    internal class IntFactory : IFactory<int>
    {
        public int CreateKey(string key)
        {
            return int.Parse(key);
        }
    }
}
