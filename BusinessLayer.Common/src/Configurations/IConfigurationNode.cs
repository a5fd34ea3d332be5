/*
 * Contract for a named node that writes its settings into XML.
 */
using System.Xml;

namespace BusinessLayer.Common.Configurations
{
    public interface IConfigurationNode
    {
        string NodeName { get; }
        void SaveConfiguration(XmlElement element);
    }
}
