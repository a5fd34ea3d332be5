/*
 * Wraps a raw key string in a new TypeLibKey, serving as the IFactory implementation for that key.
 */
using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Factories
{
    internal class TypeLibIdentifierFactory : IFactory<TypeLibKey>
    {
        public TypeLibKey CreateKey(string key)
        {
            return new TypeLibKey(key);
        }
    }
}
