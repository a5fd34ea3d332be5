/*
 * Turns a string key into an Identifier, passing false as the constructor's flag.
 */
using BusinessLayer.Common.Utils;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables
{
    internal class IdentifierFactory : IFactory<Identifier>
    {
        public Identifier CreateKey(string key)
        {
            return new Identifier(key, false);
        }
    }
}
