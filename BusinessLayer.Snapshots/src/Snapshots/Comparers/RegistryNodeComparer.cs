using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
    /// <summary>
    /// Defines methods to support the equality comparison of registry value node.
    /// </summary>
    internal class RegistryNodeComparer : IEqualityComparer<XElement>
    {
        /// <summary>
        /// Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x">The first  object to compare. This is a registry value node</param>
        /// <param name="y">The second  object to compare. This is a registry value node</param>
        /// <returns>true if the specified objects are equal; otherwise, false.</returns>
        public bool Equals(XElement x, XElement y)
        {
            // Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            // Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;

            //Get propertys form xml node
            // The type is compared too, so a value that keeps its data but changes its kind, such
            // as REG_SZ to REG_EXPAND_SZ, counts as changed.
            string type1 = x.Attribute("type") != null ? x.Attribute("type").Value : "";
            // Binary, over-long and unknown values keep only a checksum of their data in "cs".
            string checkSum1 = x.Attribute("cs") != null ? x.Attribute("cs").Value : "";
            string encoded1 = x.Attribute("enc") != null ? x.Attribute("enc").Value : "";

            //Get propertys form xml node
            string type2 = y.Attribute("type") != null ? y.Attribute("type").Value : "";
            string checkSum2 = y.Attribute("cs") != null ? y.Attribute("cs").Value : "";
            string encoded2 = y.Attribute("enc") != null ? y.Attribute("enc").Value : "";

            //Check xml value nodes for equality; only the text of the element itself is the data
            bool check = (type1 == type2) && (checkSum1 == checkSum2) && (encoded1 == encoded2) && (OwnText(x) == OwnText(y));
            return check;
        }

        /// <summary>
        /// Returns a hash code for the specified registry value node.
        /// </summary>
        /// <param name="obj">The registry value node for which a hash code is to be returned.</param>
        /// <returns>A hash code for the specified object.</returns>
        public int GetHashCode(XElement obj)
        {
            // A null node hashes to 0 instead of throwing.
            if (Object.ReferenceEquals(obj, null)) return 0;

            // Every non-null node must carry an id attribute, or this throws
            // NullReferenceException.
            return obj.Attribute("id").Value.GetHashCode();
        }

        private static string OwnText(XElement element)
        {
            return string.Concat(element.Nodes().OfType<XText>().Select(text => text.Value).ToArray());
        }
    }
}
