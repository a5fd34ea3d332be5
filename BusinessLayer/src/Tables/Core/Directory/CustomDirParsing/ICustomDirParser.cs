namespace BusinessLayer.Tables.Core.Directory.CustomDirParsing
{
  /// <summary>
  /// Provides custom directory parser.
  /// </summary>
  internal interface ICustomDirParser
  {
    /// <summary>
    /// Parses directory element from MsiDif.xml.
    /// </summary>
    /// <param name="directory">Directory to parse.</param>
    void Parse(DirInfo directory);
  }
}
