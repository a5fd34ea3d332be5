/*
 * Names a template entry to avoid and records whether it is a directory or a property. In XML the
 * type values are "none", "dir" and "prop".
 */
using System.Xml.Serialization;

namespace BusinessLayer.Utils.MsiTemplate
{
    public class AvoidedProperty
    {
        public enum AvoidedPropertyType
        {
            [XmlEnum("none")]
            Unknown = 0,
            [XmlEnum("dir")]
            Directory,
            [XmlEnum("prop")]
            Property
        }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("type")]
        public AvoidedPropertyType Type { get; set; }
    }
}
