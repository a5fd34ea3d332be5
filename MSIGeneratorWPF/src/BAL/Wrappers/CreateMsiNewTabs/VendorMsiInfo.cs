using System.Collections.Generic;
using System.Linq;
using MSILayer;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The product of the vendor MSI that a transform (MST) is built for: its product properties
    /// and its features, of which the user may disable some. A transform keeps the vendor's
    /// product, so the build takes these values for the MST's product information.
    /// </summary>
    public class VendorMsiInfo
    {
        public VendorMsiInfo()
        {
            Features = new List<Feature>();
        }

        /// <summary>
        /// Reads the product properties and the features of the package; a package that cannot be
        /// opened gives empty values and no features.
        /// </summary>
        public VendorMsiInfo(string msiPath)
            : this()
        {
            using (var facade = string.IsNullOrEmpty(msiPath) ? null : Facade.CreateFacade(msiPath, true))
            {
                if (facade == null)
                {
                    return;
                }

                ProductName = facade.GetProperty("ProductName");
                Manufacturer = facade.GetProperty("Manufacturer");
                ProductVersion = facade.GetProperty("ProductVersion");
                ProductLanguage = facade.GetProperty("ProductLanguage");
                ProductCode = facade.GetProperty("ProductCode");
                UpgradeCode = facade.GetProperty("UpgradeCode");

                if (facade.TablePersistent("Feature"))
                {
                    foreach (var record in facade.Select("Feature", null))
                    {
                        Features.Add(new Feature(record["Feature"].StringData, record["Title"].StringData));
                    }
                }
            }
        }

        public string ProductName { get; private set; }

        public string Manufacturer { get; private set; }

        public string ProductVersion { get; private set; }

        public string ProductLanguage { get; private set; }

        public string ProductCode { get; private set; }

        public string UpgradeCode { get; private set; }

        public List<Feature> Features { get; private set; }

        /// <summary>
        /// The features the user turned off; the transform removes them.
        /// </summary>
        public IEnumerable<string> DisabledFeatures
        {
            get { return Features.Where(feature => !feature.IsEnabled).Select(feature => feature.Name); }
        }

        /// <summary>
        /// One feature of the vendor MSI.
        /// </summary>
        public class Feature
        {
            public Feature(string name, string title)
            {
                Name = name;
                Title = title;
                IsEnabled = true;
            }

            public string Name { get; private set; }

            public string Title { get; private set; }

            public bool IsEnabled { get; set; }
        }
    }
}
