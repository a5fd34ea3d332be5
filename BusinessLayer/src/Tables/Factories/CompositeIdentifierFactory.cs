/*
 * Builds composite keys that pair an Identifier with a second key; parsing from a single string is
 * not supported and throws.
 */
using BusinessLayer.Utils;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Factories
{
    internal class CompositeIdentifierFactory<TKey2> : ICompositeFactory<Identifier, TKey2>
    {
        public Pair<Identifier, TKey2> CreateKey(string key)
        {
            throw new System.NotSupportedException();
        }

        public Pair<Identifier, TKey2> CreateKey(Identifier first, TKey2 second)
        {
            return new Pair<Identifier, TKey2>(first, second);
        }
    }
}
