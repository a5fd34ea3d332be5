using System;
using System.Xml.Serialization;

namespace MSILayer
{
    /// <summary>
    /// The summary information stream of a package. Platform and Languages are the two halves of
    /// the Template property; the three flags are bits of the Word Count property.
    /// </summary>
    public class SummaryInfo
    {
        public string Title { get; set; }
        public string Subject { get; set; }
        public string Author { get; set; }
        public string Keywords { get; set; }
        public string Comments { get; set; }
        public string Platform { get; set; }
        public string Languages { get; set; }
        public string LastSavedBy { get; set; }

        /// <summary>
        /// Revision Number: the package code.
        /// </summary>
        public string PackageCode { get; set; }

        public string CreatingApplication { get; set; }
        public DateTime LastPrinted { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime LastSaved { get; set; }

        /// <summary>
        /// Page Count: the installer schema the package needs.
        /// </summary>
        public int Schema { get; set; }

        public int Security { get; set; }
        public bool ShortFilenames { get; set; }
        public bool Compressed { get; set; }
        public bool AdminImage { get; set; }

        /// <summary>
        /// Set when the summary was edited in the editor after it was loaded, so that closing the
        /// project asks to save it; it is not stored with the project.
        /// </summary>
        [XmlIgnore]
        public bool IsChanged { get; set; }
    }
}
