/*
 * Turns a raw key string into a FeatureComponentKey, serving as the IFactory implementation for
 * feature-component keys.
 */
using BusinessLayer.Tables.Core;

namespace BusinessLayer.Tables.Factories
{
    internal class FeatureComponentIdentifierFactory : IFactory<FeatureComponentKey>
    {
        public FeatureComponentKey CreateKey(string key)
        {
            return new FeatureComponentKey(key);
        }
    }
}
