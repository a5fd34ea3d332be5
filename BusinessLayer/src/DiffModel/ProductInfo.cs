using System.Xml.Serialization;

namespace BusinessLayer.DiffModel
{
    /// <summary>
    /// Describes product information in diff model.
    /// </summary>
    [XmlRoot("product")]
    public class ProductInfo
    {
        private string name;

        private string publisher;

        private string displayVersion;

        private uint version;

        private string language;

        private string productCode;

        private string upgradecode;

        private bool selected;

        [XmlAttribute("name")]
        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                if (this.name != value)
                {
                    this.name = value;
                    DiffFile.IsChanged = true;
                }
            }
        }

        [XmlAttribute("publisher")]
        public string Publisher
        {
            get
            {
                return this.publisher;
            }

            set
            {
                if (this.publisher != value)
                {
                    this.publisher = value;
                    DiffFile.IsChanged = true;
                }
            }
        }

        [XmlAttribute("productcode")]
        public string ProductCode
        {
            get
            {
                return this.productCode;
            }

            set
            {
                this.productCode = value;
                DiffFile.IsChanged = true;
            }
        }

        [XmlAttribute("upgradeCode")]
        public string UpgradeCode
        {
            get
            {
                return this.upgradecode;
            }

            set
            {
                this.upgradecode = value;
                DiffFile.IsChanged = true;
            }
        }

        [XmlAttribute("displayversion")]
        public string DisplayVersion
        {
            get
            {
                return this.displayVersion;
            }

            set
            {
                if (this.displayVersion != value)
                {
                    this.displayVersion = value;
                    DiffFile.IsChanged = true;
                }
            }
        }

        [XmlAttribute("version")]
        public uint Version
        {
            get
            {
                return this.version;
            }

            set
            {
                if (this.version != value)
                {
                    this.version = value;
                    DiffFile.IsChanged = true;
                }
            }
        }

        [XmlAttribute("versionmajor")]
        public uint VersionMajor { get; set; }

        [XmlAttribute("versionminor")]
        public uint VersionMinor { get; set; }

        [XmlAttribute("language")]
        public string Language
        {
            get
            {
                return this.language;
            }

            set
            {
                if (this.language != value)
                {
                    this.language = value;
                    DiffFile.IsChanged = true;
                }
            }
        }

        [XmlAttribute("selected")]
        public bool Selected
        {
            get
            {
                return this.selected;
            }

            set
            {
                if (this.selected != value)
                {
                    this.selected = value;
                    DiffFile.IsChanged = true;
                }
            }
        }
    }
}
