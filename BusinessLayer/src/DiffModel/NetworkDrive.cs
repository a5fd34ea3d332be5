using System.Xml.Serialization;

namespace BusinessLayer.DiffModel
{
    [XmlRoot("drive")]
    public class NetworkDrive : BasicItem
    {
        [XmlAttribute("location")]
        public string Location { get; set; }
    }
}
