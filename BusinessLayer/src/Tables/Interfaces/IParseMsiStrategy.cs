using BusinessLayer.MsiParser;

namespace BusinessLayer.Tables.Interfaces
{
  /// <summary>
  /// Provides a strategy for parsing MSI file.
  /// </summary>
  public interface IParseMsiStrategy
  {
    /// <summary>
    /// Parses opened <see cref="MsiParsed"/>.
    /// </summary>
    /// <param name="msi"><see cref="MsiParsed"/> to parse.</param>
    void Parse(MsiParsed msi);
  }
}
