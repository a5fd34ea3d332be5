using BusinessLayer.Tables.Factories;
using BusinessLayer.Utils;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables
{
    /// <summary>
    /// A table whose records are keyed by an Identifier paired with a second value.
    /// </summary>
    internal abstract class CompositeIdentifierTable<TValue, TKey2> : TableBase<Pair<Identifier, TKey2>, TValue, CompositeIdentifierFactory<TKey2>> where TValue : IRecord
    {
        /// <summary>
        /// Builds a key from fromName and second that is not yet in the table. The Identifier part
        /// is derived from fromName as NewUniqueKey does it, and a counter is appended to it while
        /// the pair is taken; the second part is kept as given.
        /// </summary>
        public Pair<Identifier, TKey2> NewCompositeUniqueKey(string fromName, TKey2 second)
        {
            var factory = new CompositeIdentifierFactory<TKey2>();
            return NewUniqueKey(fromName, "id", name => factory.CreateKey(new Identifier(name, false), second));
        }
    }
}
