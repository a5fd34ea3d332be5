using System.Collections.Generic;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.Printers
{
    /// <summary>
    /// Class describes collection of printers and printer drivers in diff model.
    /// </summary>
    [XmlRoot("printers")]
    public class PrintersAndPrinterDrivers
    {
        public PrintersAndPrinterDrivers()
        {
            this.Printers = new List<Printer>();
            this.PrinterDrivers = new List<PrinterDriver>();
        }

        /// <summary>
        /// Gets or sets collection of printers representation.
        /// </summary>
        [XmlElement("printer")]
        public List<Printer> Printers { get; set; }

        /// <summary>
        /// Gets or sets collection of printers drivers representation.
        /// </summary>
        [XmlElement("printer_driver")]
        public List<PrinterDriver> PrinterDrivers { get; set; }
    }
}
