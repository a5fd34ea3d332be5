using System.Linq;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Utils;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// Backs the old application settings window. A build names the properties it makes from
    /// application settings as the profile's prefix, then the package's ProductName, then the
    /// setting (for example "AP" + "TOOL" + "_APP_TRG"); the window sets those two parts.
    /// </summary>
    public class AppSettingsWrapper : BasicWrapper
    {
        /// <summary>
        /// Sets the prefix in the current profile, where the build reads it.
        /// </summary>
        public void SetPrefix(string prefix)
        {
            ProfileConfiguration.CurrentProfile.AppSettingsPrefix = prefix;
        }

        /// <summary>
        /// Sets the name of the product that describes the package (the selected one, else the
        /// first), which becomes its ProductName; Persist writes it to the capture file.
        /// </summary>
        public void SetProductName(string productName)
        {
            DiffFile diff = GeneralConfiguration.DiffFileModel;
            if (diff == null || diff.Products == null)
            {
                return;
            }

            ProductInfo product = diff.Products.FirstOrDefault(item => item.Selected) ?? diff.Products.FirstOrDefault();
            if (product != null)
            {
                product.Name = productName;
            }
        }

        /// <summary>
        /// Saves the per-user settings and the capture file.
        /// </summary>
        public override void Persist()
        {
            base.Persist();
            if (GeneralConfiguration.DiffFileModel != null)
            {
                new TSerializer<DiffFile>().Save(GeneralConfiguration.DiffFileModel, GeneralConfiguration.DiffFileLocation);
            }
        }
    }
}
