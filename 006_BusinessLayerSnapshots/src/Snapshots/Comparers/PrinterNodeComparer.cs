using System.Collections.Generic;
using System.Xml.Linq;
using System;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
    /// <summary>
    /// Defines methods to support the equality comparison of printer node.
    /// A printer counts as unchanged when its driver, port, print processor and share name are the
    /// same; which printer is the default is not compared.
    /// </summary>
    internal class PrinterNodeComparer : IEqualityComparer<XElement>
    {
        private static readonly string[] ComparedAttributes = { "driverName", "portName", "printProcessor", "shareName" };

        /// <summary>
        /// Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x">The first  object to compare. This is a printer node</param>
        /// <param name="y">The second  object to compare. This is a printer node</param>
        /// <returns>true if the specified objects are equal; otherwise, false.</returns>
        public bool Equals(XElement x, XElement y)
        {
            // Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            // Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            // A missing attribute reads as an empty string on both sides. String == is ordinal and
            // case-sensitive.
            foreach (var attributeName in ComparedAttributes)
            {
                string value1 = x.Attribute(attributeName) != null ? x.Attribute(attributeName).Value : "";
                string value2 = y.Attribute(attributeName) != null ? y.Attribute(attributeName).Value : "";
                if (value1 != value2)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a hash code for the specified printer node.
        /// </summary>
        /// <param name="obj">The printer node for which a hash code is to be returned.</param>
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
