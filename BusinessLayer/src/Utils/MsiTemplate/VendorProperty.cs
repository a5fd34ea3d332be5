/*
 * One exclusion regex rule. Its type selects whether the rule is tested against property names or
 * values.
 */
using System.Xml.Serialization;

namespace BusinessLayer.Utils.MsiTemplate
{
    public class VendorProperty
    {

        [XmlAttribute("regex")]
        public string Regex { get; set; }

        [XmlAttribute("type")]
        public VendorRegexType Type { get; set; }
    }
}
