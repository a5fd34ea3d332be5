using System;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Core
{
    /// <summary>
    /// Key of the feature and component pair. The string form is "FeatureId ComponentId", separated
    /// by a single space.
    /// </summary>
    class FeatureComponentKey : IEquatable<FeatureComponentKey>
    {
        private readonly Identifier feature;
        private readonly Identifier component;

        public FeatureComponentKey(Identifier featureId, Identifier componentId)
        {
            feature = featureId;
            component = componentId;
        }

        public FeatureComponentKey(FeatureComponentRecord record)
        {
            feature = record.Feature;
            component = record.Component;
        }

        /// <summary>
        /// Exactly one space is allowed. "F1 C1" parses, but "F1" or "F1 C1 X" throws
        /// ArgumentException.
        /// </summary>
        public FeatureComponentKey(string id)
        {
            string[] pair = id.Split(' ');
            if (pair.Length != 2)
            {
                throw new ArgumentException("ID should be in format \"FeatureId ComponentId\"", "id");
            }

            feature = new Identifier(pair[0], false);
            component = new Identifier(pair[1], false);
        }

        public Identifier FeatureId
        {
            get { return feature; }
        }

        public Identifier ComponentId
        {
            get { return component; }
        }

        /// <summary>
        /// Equality is decided by comparing the joined feature and component text.
        /// </summary>
        public bool Equals(FeatureComponentKey other)
        {
            return string.Equals(feature + "\n" + component, other.feature + "\n" + other.component);
        }

        public override int GetHashCode()
        {
            // A newline separator keeps ("ab","c") and ("a","bc") from producing the same string.
            string joined = feature + "\n" + component;
            return joined.GetHashCode();
        }
    }
}
