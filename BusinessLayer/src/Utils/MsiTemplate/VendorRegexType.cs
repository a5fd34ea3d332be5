/*
 * Two cases; XmlSerializer writes them as the text Name or Value.
 */
using System.Xml.Serialization;

namespace BusinessLayer.Utils.MsiTemplate
{
  public enum VendorRegexType
  {
    [XmlEnum("Name")]
    Name,

    [XmlEnum("Value")]
    Value,
  }
}
