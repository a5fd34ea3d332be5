using System.Collections.Generic;
using System.Xml.Linq;
using System;

namespace BusinessLayer.Snapshots.Snapshots.Comparers
{
    /// <summary>
    /// Defines methods to support the equality comparison of service node. 
    /// </summary>
    internal class ServiceNodeComparer : IEqualityComparer<XElement>
    {
        /// <summary>
        /// Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x">The first  object to compare. This is a service node</param>
        /// <param name="y">The second  object to compare. This is a service node</param>
        /// <returns>true if the specified objects are equal; otherwise, false.</returns>
        public bool Equals(XElement x, XElement y)
        {
            // Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y)) return true;

            // Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                return false;


            //Get propertys form xml node
            string pathName1 = x.Attribute("pathName") != null ? x.Attribute("pathName").Value : "";
            // A missing attribute reads as an empty string, so a node without startMode matches a
            // node whose startMode is present but empty.
            string startMode1 = x.Attribute("startMode") != null ? x.Attribute("startMode").Value : "";
            // startName is the account the service runs under, compared as recorded.
            string startName1 = x.Attribute("startName") != null ? x.Attribute("startName").Value : "";
            string type1 = x.Attribute("type") != null ? x.Attribute("type").Value : "";


            //Get propertys form xml node
            string pathName2 = y.Attribute("pathName") != null ? y.Attribute("pathName").Value : "";
            // Read the same way as the first node, so absence is treated identically on both
            // sides.
            string startMode2 = y.Attribute("startMode") != null ? y.Attribute("startMode").Value : "";
            string startName2 = y.Attribute("startName") != null ? y.Attribute("startName").Value : "";
            string type2 = y.Attribute("type") != null ? y.Attribute("type").Value : "";

            //Check xml service nodes for equality
            bool check = (type1 == type2) && (pathName1 == pathName2) && (startMode1 == startMode2) && (startName1 == startName2);
            // String == is ordinal and case-sensitive, so "Auto" and "auto" count as a change.
            return check;
        }

        /// <summary>
        /// Returns a hash code for the specified service node.
        /// </summary>
        /// <param name="obj">The service node for which a hash code is to be returned.</param>
        /// <returns>A hash code for the specified object.</returns>
        /// <exception cref="T:System.ArgumentNullException">The type of obj is a reference type and obj is null.</exception>
        public int GetHashCode(XElement obj)
        {
            // A null node hashes to 0 instead of throwing.
            if (Object.ReferenceEquals(obj, null)) return 0;

            // Every non-null node must carry an id attribute, or this throws
            // NullReferenceException.
            int hashProductName = obj.Attribute("id").Value.GetHashCode();
            return hashProductName;
        }
    }
}
