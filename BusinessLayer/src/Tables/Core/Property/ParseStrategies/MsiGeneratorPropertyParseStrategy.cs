using System;
using System.Linq;
using System.Xml.Linq;

namespace BusinessLayer.Tables.Core.Property.ParseStrategies
{
    /// <summary>
    /// Property table parse strategy for the MSI generator project type: the product properties
    /// come from the "product" element of the diff file.
    /// </summary>
    internal class MsiGeneratorPropertyParseStrategy : PropertyBase, IPropertyParseStrategy
    {
        /// <summary>
        /// The selected product describes the package; without a selection the first one does.
        /// Only properties that the table lacks are added, so a transform keeps the values of the
        /// vendor package, and attributes that are missing or empty add nothing.
        /// </summary>
        public override void Parse(XDocument document)
        {
            if (document.Root == null)
            {
                return;
            }

            var products = document.Root.Elements("product").ToList();
            XElement product = products.FirstOrDefault(IsSelected) ?? products.FirstOrDefault();
            if (product == null)
            {
                return;
            }

            AddMissingRecord("ProductName", (string)product.Attribute("name"));
            AddMissingRecord("Manufacturer", (string)product.Attribute("publisher"));
            AddMissingRecord("ProductVersion", (string)product.Attribute("displayversion"));
            AddMissingRecord("ProductLanguage", (string)product.Attribute("language"));
            AddMissingRecord("ProductCode", (string)product.Attribute("productcode"));
            AddMissingRecord("UpgradeCode", (string)product.Attribute("upgradeCode"));
        }

        private static bool IsSelected(XElement product)
        {
            var selected = (string)product.Attribute("selected");
            return string.Equals(selected, "true", StringComparison.OrdinalIgnoreCase) || selected == "1";
        }
    }
}
