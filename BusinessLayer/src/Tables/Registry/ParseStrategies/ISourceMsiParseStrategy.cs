using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessLayer.Tables.Registry.ParseStrategies
{
  /// <summary>
  /// Provides parsing strategy for loading merge module data from source msi file.
  /// </summary>
  internal interface ISourceMsiParseStrategy
  {
    /// <summary>
    /// Parses file.
    /// </summary>
    /// <param name="diffFile">File to parse.</param>
    void ParseRegistry(XDocument diffFile);

    /// <summary>
    /// Gets a list of names of source msi packages.
    /// </summary>
    List<string> SourceMsiPackages { get; }
  }
}
