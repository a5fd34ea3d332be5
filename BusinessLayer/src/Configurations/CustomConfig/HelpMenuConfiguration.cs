using System.Configuration;

namespace BusinessLayer.Configurations.CustomConfig
{
    /// <summary>
    /// The links of the help menu (product page, support e-mail, user guide ...), read from the
    /// section "helpMenu" of the program's configuration file:
    /// &lt;helpMenu&gt;&lt;items&gt;&lt;add id="SupportEmail" uri="mailto:..." /&gt;&lt;/items&gt;&lt;/helpMenu&gt;.
    /// </summary>
    public class HelpMenuConfiguration : ConfigurationSection
    {
        private const string SectionName = "helpMenu";

        [ConfigurationProperty("items", IsDefaultCollection = false)]
        [ConfigurationCollection(typeof(HelpMenuItemCollection))]
        public HelpMenuItemCollection Items
        {
            get { return (HelpMenuItemCollection)base["items"]; }
        }

        /// <summary>
        /// The section of the program's configuration file; an empty one when the file has none.
        /// </summary>
        public static HelpMenuConfiguration GetSection()
        {
            return ConfigurationManager.GetSection(SectionName) as HelpMenuConfiguration ?? new HelpMenuConfiguration();
        }
    }
}
