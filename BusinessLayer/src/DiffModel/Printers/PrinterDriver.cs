using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.Printers
{
    /// <summary>
    /// Describes printer driver in diff model.
    /// </summary>
    [XmlRoot("printer_driver")]
    public class PrinterDriver : BasicItem
    {
        [XmlAttribute("configFile")]
        public string ConfigFile { get; set; }

        [XmlAttribute("dataFile")]
        public string DataFile { get; set; }

        [XmlAttribute("defaultDataType")]
        public string DefaultDataType { get; set; }

        [XmlAttribute("driverPath")]
        public string DriverPath { get; set; }

        [XmlAttribute("dependentFiles")]
        public string DependentFiles { get; set; }

        [XmlAttribute("filePath")]
        public string FilePath { get; set; }

        [XmlAttribute("infName")]
        public string InfName { get; set; }

        [XmlAttribute("monitorName")]
        public string MonitorName { get; set; }

        [XmlAttribute("startMode")]
        public string StartMode { get; set; }
    }
}
