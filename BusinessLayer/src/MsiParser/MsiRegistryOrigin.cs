/*
 * Records where a registry item came from: a source type plus its identifying key strings, which
 * are copied into a new list in the order they were given.
 */
using System.Collections.Generic;

namespace BusinessLayer.MsiParser
{
    public class MsiRegistryOrigin
    {
        public MsiRegistryOrigin(RegistrySourceType sourceType, params string[] values)
        {
            Source = sourceType;
            Keys = new List<string>(values.Length);
            foreach (var value in values)
            {
                Keys.Add(value);
            }
        }

        public RegistrySourceType Source { get; private set; }
        public List<string> Keys { get; private set; }
    }
}
