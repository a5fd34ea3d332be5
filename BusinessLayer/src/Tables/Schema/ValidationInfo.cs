/*
 * XML model of a column's validation element. Every attribute is kept as the raw string read from
 * the XML, so bounds such as minvalue are neither parsed nor checked here. An attribute that is
 * absent leaves its property null.
 */
using System.Xml.Serialization;

namespace BusinessLayer.Tables.Schema
{
    [XmlRoot("validation")]
    public class ValidationInfo
    {
        [XmlAttribute("nullable")]
        public string Nullable { get; set; }

        [XmlAttribute("minvalue")]
        public string MinValue { get; set; }

        [XmlAttribute("maxvalue")]
        public string MaxValue { get; set; }

        [XmlAttribute("keytable")]
        public string KeyTable { get; set; }

        [XmlAttribute("keycolumn")]
        public string KeyColumn { get; set; }

        [XmlAttribute("category")]
        public string Category { get; set; }

        [XmlAttribute("set")]
        public string Set { get; set; }

        [XmlAttribute("description")]
        public string Description { get; set; }
    }
}
