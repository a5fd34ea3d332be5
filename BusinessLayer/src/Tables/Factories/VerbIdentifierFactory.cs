/*
 * Wraps a raw key string in a new VerbKey, serving as the IFactory implementation for that key.
 */
using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Factories
{
    internal class VerbIdentifierFactory : IFactory<VerbKey>
    {
        public VerbKey CreateKey(string key)
        {
            return new VerbKey(key);
        }
    }
}
