/*
 * Turns a raw key string into a ValidationKey, serving as the IFactory implementation for
 * validation keys.
 */
using BusinessLayer.Tables.Core;

namespace BusinessLayer.Tables.Factories
{
    internal class ValidationIdentifierFactory : IFactory<ValidationKey>
    {
        public ValidationKey CreateKey(string key)
        {
            return new ValidationKey(key);
        }
    }
}
