using System.Xml.Serialization;

namespace BusinessLayer.TreeProcessing.ImportExport
{
  /// <summary>
  /// Defines possible values for registry data type.
  /// Actual and full registry datatypes.
  /// </summary>
  public enum RegistryDataType : byte
  {
    /// <summary>
    /// No value type.
    /// </summary>
    [XmlEnum("0")]
    REG_NONE = 0,

    /// <summary>
    /// null-terminated string.
    /// </summary>
    [XmlEnum("1")]
    REG_SZ = 1,

    /// <summary>
    /// null-terminated string that contains unexpanded references to environment variables.
    /// </summary>
    [XmlEnum("2")]
    REG_EXPAND_SZ = 2,

    /// <summary>
    /// Binary data in any form.
    /// </summary>
    [XmlEnum("3")]
    REG_BINARY = 3,

    /// <summary>
    /// 32-bit number.
    /// </summary>
    [XmlEnum("4")]
    REG_DWORD = 4,

    /// <summary>
    /// 32-bit number in big-endian format.
    /// </summary>
    [XmlEnum("5")]
    REG_DWORD_BIG_ENDIAN = 5,

    /// <summary>
    /// Symbolic link.
    /// </summary>
    [XmlEnum("6")]
    REG_LINK = 6,

    /// <summary>
    /// Sequence of null-terminated strings, terminated by an empty string.
    /// </summary>
    [XmlEnum("7")]
    REG_MULTI_SZ = 7,

    /// <summary>
    /// Device-driver resource list.
    /// </summary>
    [XmlEnum("8")]
    REG_RESOURCE_LIST = 8,

    /// <summary>
    /// Hardware setting.
    /// </summary>
    [XmlEnum("9")]
    REG_FULL_RESOURCE_DESCRIPTOR = 9,

    /// <summary>
    /// Hardware resource list
    /// </summary>
    [XmlEnum("10")]
    REG_RESOURCE_REQUIREMENTS_LIST = 10,

    /// <summary>
    /// Binary data in any form.
    /// </summary>
    [XmlEnum("11")]
    REG_QWORD = 11,
  }
}
