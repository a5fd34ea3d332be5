namespace BusinessLayer.TreeProcessing.ImportExport
{
  /// <summary>
  /// Defines possible RegAppend types.
  /// </summary>
  public enum RegistryAppendType : byte
  {
    /// <summary>
    /// No append.
    /// </summary>
    None = 0,

    /// <summary>
    /// Adds string to the beginning of the other string.
    /// </summary>
    StringAppendedToBegin = 1,

    /// <summary>
    /// Adds string to the end of the other string.
    /// </summary>
    StringAppendedToEnd = 2,

    /// <summary>
    /// Increments DWORD value.
    /// </summary>
    DwordIncremented = 3,

    /// <summary>
    /// Decrement DWORD value.
    /// </summary>
    DwordDecremented = 4,
  }
}
