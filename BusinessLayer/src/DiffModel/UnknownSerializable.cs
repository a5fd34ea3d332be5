using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel
{
    /// <summary>
    /// Represents data serialization wrapper in case of unknown 
    /// data format. 
    /// In this case we can serialize unknown data as string.
    /// </summary>
    public class UnknownSerializable : IXmlSerializable
    {
        /// <summary>
        /// Gets or sets serialized data.
        /// </summary>
        public string XmlContent { get; set; }

        /// <summary>
        /// Interface method. 
        /// </summary>
        /// <returns>XML schema value.</returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Read XML data from XML node.
        /// </summary>
        /// <param name="reader">XmlNode value.</param>
        public void ReadXml(XmlReader reader)
        {
            this.XmlContent = reader.ReadInnerXml();
        }

        /// <summary>
        /// Write XML data as XmlNode.
        /// </summary>
        /// <param name="writer">Writer instance.</param>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteRaw(this.XmlContent);
        }
    }
}
