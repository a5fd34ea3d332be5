using System.Xml.Serialization;

namespace BusinessLayer.Enums.AppV
{
    /// <summary>
    /// How an App-V 5 package virtualizes a folder or registry key of the project: Merge shows the
    /// local content together with the package's, Override shows the package's content only.
    /// </summary>
    public enum AppVIsolationModeEnum
    {
        [XmlEnum("Merge")]
        Merge,

        [XmlEnum("Override")]
        Override
    }
}
