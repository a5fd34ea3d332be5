/*
 * One directory row from the template, stored as the attributes Directory_id, Directory_Parent and
 * DefaultDir of a msi_dir element.
 */
using System.Xml.Serialization;

namespace BusinessLayer.Utils.MsiTemplate
{
    [XmlRoot("msi_dir")]
    public class MsiDirectory
    {
        [XmlAttribute("Directory_id")]
        public string DirectoryID { get; set; }

        [XmlAttribute("Directory_Parent")]
        public string DirectoryParent { get; set; }

        [XmlAttribute("DefaultDir")]
        public string DefaultDir { get; set; }
    }
}
