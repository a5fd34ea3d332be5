using System.Configuration;

namespace BusinessLayer.Configurations.CustomConfig
{
    /// <summary>
    /// The items of <see cref="HelpMenuConfiguration"/>, found by their id.
    /// </summary>
    public class HelpMenuItemCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// The item with the id; null when there is none.
        /// </summary>
        public new HelpMenuItemElement this[string id]
        {
            get { return (HelpMenuItemElement)BaseGet(id); }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new HelpMenuItemElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((HelpMenuItemElement)element).Id;
        }
    }
}
