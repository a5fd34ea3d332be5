using System.Xml.Serialization;

namespace BusinessLayer.Tables.Services
{
  /// <summary>
  /// Defines error control action.
  /// </summary>
  public enum ErrorControlActions
  {
    /// <summary>
    /// Ignores behavior in case of error.
    /// </summary>
    [XmlEnum("Ignore")]
    SERVICE_ERROR_IGNORE = 0,

    /// <summary>
    /// Default behavior in case of error.
    /// </summary>
    [XmlEnum("Normal")]
    SERVICE_ERROR_NORMAL = 1,

    /// <summary>
    /// Restart the system with last known good configuration.
    /// </summary>
    [XmlEnum("Critical")]
    SERVICE_ERROR_CRITICAL = 3,
  }
}
