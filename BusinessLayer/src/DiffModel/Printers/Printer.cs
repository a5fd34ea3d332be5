using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.Printers
{
    /// <summary>
    /// Describes printer in diff model.
    /// </summary>
    public class Printer : BasicItem
    {
        [XmlAttribute("isDefault")]
        public bool IsDefault { get; set; }

        [XmlAttribute("deviceId")]
        public string DeviceID { get; set; }

        [XmlAttribute("driverName")]
        public string DriverName { get; set; }

        [XmlAttribute("pnpDeviceId")]
        public string PnpDeviceId { get; set; }

        [XmlAttribute("portName")]
        public string PortName { get; set; }

        [XmlAttribute("printProcessor")]
        public string PrintProcessor { get; set; }

        [XmlAttribute("serverName")]
        public string ServerName { get; set; }

        [XmlAttribute("shareName")]
        public string ShareName { get; set; }
    }
}
