using System.Xml.Serialization;

namespace BusinessLayer.TreeProcessing.ImportExport
{
  /// <summary>
  /// Defines possible registry encode options.
  /// </summary>
  public enum Encoded : byte
  {
    /// <summary>
    /// No encode.
    /// </summary>
    [XmlEnum("0")]
    False = 0,

    /// <summary>
    /// Encode value in base64.
    /// </summary>
    [XmlEnum("1")]
    True = 1,
  }
}
