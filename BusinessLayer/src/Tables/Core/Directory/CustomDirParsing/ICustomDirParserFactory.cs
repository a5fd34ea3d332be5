using System.Xml.Linq;

namespace BusinessLayer.Tables.Core.Directory.CustomDirParsing
{
  /// <summary>
  /// Provides custom directory parser factory.
  /// </summary>
  internal interface ICustomDirParserFactory
  {
    /// <summary>
    /// Sets document (MsiDif.xml content) for custom directory parsing.
    /// </summary>
    /// <param name="document">Document to set.</param>
    void SetParseDocument(XDocument document);

    /// <summary>
    /// Creates a custom directory parser for setted <see cref="DirInfo.Id"/>.
    /// </summary>
    /// <param name="directoryId">Directory id.</param>
    /// <returns>Custome directory parser for setted directory id.</returns>
    ICustomDirParser Create(string directoryId);
  }
}
