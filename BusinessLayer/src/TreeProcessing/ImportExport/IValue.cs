namespace BusinessLayer.TreeProcessing.ImportExport
{
  /// <summary>
  /// Provides a common interface for registry values.
  /// </summary>
  public interface IValue
  {
    /// <summary>
    /// Gets or sets the value as XML string.
    /// </summary>
    string XmlString { get; set; }

    /// <summary>
    /// Gets the value as .reg file string.
    /// </summary>
    /// <param name="type">Registry data type.</param>
    /// <param name="regEditVersion">RegEdit version.</param>
    string RegFileString(RegistryDataType type, int regEditVersion);
  }
}
