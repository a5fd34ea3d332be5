using System.Xml.Linq;

namespace BusinessLayer.Tables.Interfaces
{
  /// <summary>
  /// Provides a strategy for parsing.
  /// </summary>
  public interface IParseStrategy
  {
    /// <summary>
    /// Parses document from MsiDif.xml file.
    /// </summary>
    /// <param name="document">Document to parse.</param>
    void Parse(XDocument document);
  }
}
