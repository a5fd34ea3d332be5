using System.Collections.Generic;
using BusinessLayer.DiffModel;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The editor's Properties tab: the Windows Installer properties that the project found
    /// (names and values from the capture, the MSI logs and the profile), which the build writes
    /// into the package.
    /// </summary>
    public class PropertiesTabWrapper : BasicWrapper
    {
        public PropertiesTabWrapper(DiffFile diffModel)
        {
            Properties = diffModel.AppSettings.Properties;
        }

        public List<PropertyFound> Properties { get; private set; }
    }
}
