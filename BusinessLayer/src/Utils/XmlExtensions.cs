using System.Xml;
using System.Xml.Linq;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Extension methods for xml stuff...
    /// </summary>
    public static class XmlExtensions
    {
        #region XmlNode extensions

        /// <summary>
        /// Returns element values as int
        /// </summary>
        /// <param name="node">Xml node</param>
        /// <param name="defaultValue">Result will be equeal to this value if node or node value is null or if node element value is not valid integer</param>
        public static int ExtGetInt(this XmlNode node, int defaultValue = 0)
        {
            // For an element, the first direct text child is read. Attributes and text nodes are
            // read as they are.
            node = GetNodeValue(node);
            if (node == null)
            {
                return defaultValue;
            }

            int result;
            return int.TryParse(node.Value, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Returns element value as bool
        /// </summary>
        /// <param name="node">Xml node</param>
        /// <param name="defaultValue">Result will be equeal to this value if node or node value is null or if node element value is not valid bool</param>
        public static bool ExtGetBool(this XmlNode node, bool defaultValue = false)
        {
            node = GetNodeValue(node);
            if (node == null)
            {
                return defaultValue;
            }

            bool result;
            return bool.TryParse(node.Value, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Returns XmlNode attribute value as int
        /// </summary>
        /// <param name="node">Xml node</param>
        /// <param name="attributeName">Name of requested attribute</param>
        /// <param name="defaultValue">Result will be equeal to this value if attribute value is null or if attribute value is not valid integer</param>
        public static int ExtGetAttrInt(this XmlNode node, string attributeName, int defaultValue = 0)
        {
            // A missing attribute gives null from the indexer, and the null check in ExtGetInt
            // then returns the default.
            if (node == null || node.Attributes == null)
            {
                return defaultValue;
            }

            var attribute = node.Attributes[attributeName];

            return attribute.ExtGetInt(defaultValue);
        }

        /// <summary>
        /// Returns XmlNode attribute value as bool
        /// </summary>
        /// <param name="node">Xml node</param>
        /// <param name="attributeName">Name of requested attribute</param>
        /// <param name="defaultValue">Result will be equeal to this value if attribute value is null or if attribute value is not valid integer</param>
        public static bool ExtGetAttrBool(this XmlNode node, string attributeName, bool defaultValue = false)
        {
            if (node == null || node.Attributes == null)
            {
                return defaultValue;
            }

            var attribute = node.Attributes[attributeName];

            return attribute.ExtGetBool(defaultValue);
        }

        #endregion

        #region XElement extensions

        /// <summary>
        /// Returns XElement's inner text as int value
        /// </summary>
        /// <param name="node">Xml element</param>
        /// <param name="defaultValue">Result will be equeal to this value if element doesn't contain valid integer value</param>
        public static int ExtGetInt(this XElement node, int defaultValue = 0)
        {
            if (node == null)
            {
                return defaultValue;
            }

            int result;
            // Value concatenates all descendant text, so nested elements are parsed as one string.
            return int.TryParse(node.Value, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Returns XElement's inner text as bool value
        /// </summary>
        /// <param name="node">Xml element</param>
        /// <param name="defaultValue">Result will be equeal to this value if element doesn't contain valid bool value</param>
        public static bool ExtGetBool(this XElement node, bool defaultValue = false)
        {
            if (node == null)
            {
                return defaultValue;
            }

            bool result;
            return bool.TryParse(node.Value, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Returns XAttribute value as int
        /// </summary>
        /// <param name="attribute">Xml attribute</param>
        /// <param name="defaultValue">Result will be equeal to this value if attribute doesn't contain valid integer value</param>
        public static int ExtGetInt(this XAttribute attribute, int defaultValue = 0)
        {
            if (attribute == null)
            {
                return defaultValue;
            }

            int result;
            return int.TryParse(attribute.Value, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Returns XAttribute value as bool
        /// </summary>
        /// <param name="attribute">Xml attribute</param>
        /// <param name="defaultValue">Result will be equeal to this value if attribute doesn't contain valid bool value</param>
        public static bool ExtGetBool(this XAttribute attribute, bool defaultValue = false)
        {
            if (attribute == null)
            {
                return defaultValue;
            }

            bool result;
            return bool.TryParse(attribute.Value, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Returns XAttribute string value
        /// </summary>
        /// <param name="attribute">Xml attribute</param>
        /// <param name="defaultValue">if given node's attribute value is null then defaultValue is returned</param>
        /// <returns>Attribute value as string</returns>
        public static string ExtGetString(this XAttribute attribute, string defaultValue = null)
        {
            if (attribute == null)
            {
                return defaultValue;
            }

            return attribute.Value;
        }

        /// <summary>
        /// Returns XElements attribute value as int
        /// </summary>
        /// <param name="node">Xml element</param>
        /// <param name="attributeName">Name of requested attribute</param>
        /// <param name="defaultValue">Result will be equeal to this value if attribute doesn't exist or if attribute value is not valid integer</param>
        public static int ExtGetAttrInt(this XElement node, string attributeName, int defaultValue = 0)
        {
            // HasAttributes only short-cuts the lookup. A missing named attribute still yields the
            // default.
            if (node == null || !node.HasAttributes)
            {
                return defaultValue;
            }

            var attribute = node.Attribute(attributeName);

            return attribute.ExtGetInt(defaultValue);
        }

        /// <summary>
        /// Returns XElements attribute value as bool
        /// </summary>
        /// <param name="node">Xml element</param>
        /// <param name="attributeName">Name of requested attribute</param>
        /// <param name="defaultValue">Result will be equeal to this value if attribute doesn't exist or if attribute value is not valid bool</param>
        public static bool ExtGetAttrBool(this XElement node, string attributeName, bool defaultValue = false)
        {
            if (node == null || !node.HasAttributes)
            {
                return defaultValue;
            }

            var attribute = node.Attribute(attributeName);

            return attribute.ExtGetBool(defaultValue);
        }

        /// <summary>
        /// Returns XElements attribute value as string
        /// </summary>
        /// <param name="node">Xml element</param>
        /// <param name="attributeName">Name of requested attribute</param>
        /// <param name="defaultValue">Result will be equeal to this value if attribute doesn't exist</param>
        public static string ExtGetAttString(this XElement node, string attributeName, string defaultValue = null)
        {
            if (node == null || !node.HasAttributes)
            {
                return defaultValue;
            }

            var attribute = node.Attribute(attributeName);

            return attribute.ExtGetString(defaultValue);
        }
        
        #endregion

        /// <summary>
        /// Returns null for an empty element or one with no text child, for example one holding
        /// only CDATA or child elements.
        /// </summary>
        private static XmlNode GetNodeValue(XmlNode node)
        {
            if (node == null || (node.NodeType == XmlNodeType.Element && !node.HasChildNodes))
            {
                return null;
            }

            if (node.NodeType == XmlNodeType.Element)
            {
                XmlNode nodeValue = null;
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.Text)
                    {
                        nodeValue = childNode;
                        break;
                    }
                }
                
                return nodeValue;
            }

            return node;
        }
    }
}
