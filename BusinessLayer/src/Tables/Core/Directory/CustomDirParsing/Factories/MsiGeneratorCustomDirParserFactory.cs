using System;
using System.Xml.Linq;
using BusinessLayer.Tables.Core.Directory.CustomDirParsing.WinSxS;

namespace BusinessLayer.Tables.Core.Directory.CustomDirParsing.Factories
{
  /// <summary>
  /// Creates the custom directory parsers of the MSI generator project type. Only the WinSxS
  /// folder has one.
  /// </summary>
  internal class MsiGeneratorCustomDirParserFactory : ICustomDirParserFactory
  {
    private XDocument _document;

    /// <summary>
    /// Sets document (MsiDif.xml content) for custom directory parsing.
    /// </summary>
    /// <param name="document">Document to set.</param>
    public void SetParseDocument(XDocument document)
    {
      _document = document;
    }

    /// <summary>
    /// Creates a parser for the directory id, compared ignoring case as the parsers compare it.
    /// </summary>
    /// <param name="directoryId">Directory id.</param>
    /// <returns>The parser, or null when the directory has none.</returns>
    public ICustomDirParser Create(string directoryId)
    {
      if (string.Equals(directoryId, MsiGeneratorWinSxSDirParser.WINSXS_DIR_ID, StringComparison.OrdinalIgnoreCase))
      {
        return new MsiGeneratorWinSxSDirParser(_document);
      }

      return null;
    }
  }
}
