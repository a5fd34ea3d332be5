namespace AppV5FormatConverter
{
    using System.IO;
    using System.Xml.Linq;

    /// <summary>
    /// The ingredients of a package that the Sequencer's PreparePackage reads: an Ingredients
    /// element with the FileSystem and Registry elements, and the AssetIntelligence element once
    /// it is added.
    /// </summary>
    public class Ingredients
    {
        public Ingredients()
        {
            this.IngredientsElement = new XElement("Ingredients", new XElement("FileSystem"), new XElement("Registry"));
        }

        public XElement IngredientsElement { get; private set; }

        /// <summary>
        /// Null until an AssetIntelligence element is added to IngredientsElement.
        /// </summary>
        public XElement AssetIntelligenceElement
        {
            get { return this.IngredientsElement.Element("AssetIntelligence"); }
        }

        public XElement FileSystemElement
        {
            get { return this.IngredientsElement.Element("FileSystem"); }
        }

        public XElement RegistryElement
        {
            get { return this.IngredientsElement.Element("Registry"); }
        }

        public void Save(Stream stream)
        {
            new XDocument(this.IngredientsElement).Save(stream);
        }
    }
}
