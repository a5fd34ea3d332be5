using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
    /// <summary>
    /// Defines methods to support the equality comparison of environment variable node.
    /// </summary>
    internal class EnvVarNodeComparer : IEqualityComparer<XElement>
    {
        /// <summary>
        /// Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x">The first  object to compare. This is a var node</param>
        /// <param name="y">The second  object to compare. This is a var node</param>
        /// <returns>true if the specified objects are equal; otherwise, false.</returns>
        public bool Equals(XElement x, XElement y)
        {
            // Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            // Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            // The value of a variable is the text of its first "case" element; its "si" tells the
            // snapshot it came from, so it is not compared. A variable without a case element
            // reads as empty.
            var case1 = x.Elements("case").FirstOrDefault();
            var case2 = y.Elements("case").FirstOrDefault();
            string value1 = case1 != null ? case1.Value : "";
            string value2 = case2 != null ? case2.Value : "";

            // String == is ordinal and case-sensitive.
            return value1 == value2;
        }

        /// <summary>
        /// Returns a hash code for the specified var node.
        /// </summary>
        /// <param name="obj">The var node for which a hash code is to be returned.</param>
        /// <returns>A hash code for the specified object.</returns>
        public int GetHashCode(XElement obj)
        {
            // A null node hashes to 0 instead of throwing.
            if (Object.ReferenceEquals(obj, null)) return 0;

            // Every non-null node must carry an id attribute, or this throws
            // NullReferenceException.
            return obj.Attribute("id").Value.GetHashCode();
        }
    }
}
