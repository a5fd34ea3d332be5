using System.Xml.Linq;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Helper extension methods for XElement
    /// </summary>
    public static class XHelper
    {
        /// <summary>
        /// Removes given attribute for the current node
        /// </summary>
        /// <param name="obj">Source node</param>
        /// <param name="attributeName">Attribute name for removal</param>
        public static void RemoveAttribute(this XElement obj, string attributeName)
        {
            // Attribute returns null when the attribute is absent, so removing a missing attribute
            // does nothing.
            var attr = obj.Attribute(attributeName);
            if (attr != null)
            {
                attr.Remove();
            }
        }
    }
}
