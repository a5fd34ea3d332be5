/*
 * Wraps a raw key string in a new ExtensionKey, serving as the IFactory implementation for that
 * key type.
 */
using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Factories
{
    internal class ExtensionIdentifierFactory : IFactory<ExtensionKey>
    {
        public ExtensionKey CreateKey(string key)
        {
            return new ExtensionKey(key);
        }
    }
}
