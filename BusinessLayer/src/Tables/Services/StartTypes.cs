using System.Xml.Serialization;

namespace BusinessLayer.Tables.Services
{
  /// <summary>
  /// Defines service start type
  /// </summary>
  public enum StartTypes
  {
    /// <summary>
    /// Service is started by the operating system.
    /// </summary>
    [XmlEnum("Auto")]
    SERVICE_AUTO_START = 2,

    /// <summary>
    /// Service must be started explicitly.
    /// </summary>
    [XmlEnum("Manual")]
    SERVICE_DEMAND_START = 3,

    /// <summary>
    /// Service is no longer started.
    /// </summary>
    [XmlEnum("Disabled")]
    SERVICE_DISABLED = 4,
  }
}
