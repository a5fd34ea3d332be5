using System.Configuration;

namespace BusinessLayer.Configurations.CustomConfig
{
    /// <summary>
    /// One link of the help menu: its id and the address it opens.
    /// </summary>
    public class HelpMenuItemElement : ConfigurationElement
    {
        [ConfigurationProperty("id", IsKey = true, IsRequired = true)]
        public string Id
        {
            get { return (string)base["id"]; }
        }

        [ConfigurationProperty("uri", IsRequired = false)]
        public string Uri
        {
            get { return (string)base["uri"]; }
        }
    }
}
