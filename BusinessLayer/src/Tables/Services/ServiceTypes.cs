using System.Xml.Serialization;

namespace BusinessLayer.Tables.Services
{
  /// <summary>
  /// Defines service type.
  /// </summary>
  public enum ServiceTypes
  {
    /// <summary>
    /// Driver service.
    /// </summary>
    SERVICE_KERNEL_DRIVER = 1,

    /// <summary>
    /// File system driver service.
    /// </summary>
    SERVICE_FILE_SYSTEM_DRIVER = 2,

    /// <summary>
    /// Service runs in its own process.
    /// </summary>
    [XmlEnum("Own Process")]
    SERVICE_WIN32_OWN_PROCESS = 16,

    /// <summary>
    /// Service shares a process with one or more other services.
    /// </summary>
    [XmlEnum("Share Process")]
    SERVICE_WIN32_SHARE_PROCESS = 32,

    /// <summary>
    /// Service runs in its own process under the logged-on user account.
    /// </summary>
    [XmlEnum("Interactive Process")]
    SERVICE_INTERACTIVE_PROCESS = 256,
  }
}
