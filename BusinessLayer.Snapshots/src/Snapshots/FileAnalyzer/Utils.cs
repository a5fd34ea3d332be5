namespace BusinessLayer.Snapshots.Snapshots.FileAnalyzer
{
    #region Nested type: FileType

    /// <summary>
    /// Tells whether a file is read as text or binary.
    /// </summary>
    public enum FileType
    {
        /// <summary>
        /// Text
        /// </summary>
        Text,

        /// <summary>
        /// Binary
        /// </summary>
        Binary
    }

    #endregion Nested type: FileType

    #region Nested type: TextFileType

    /// <summary>
    /// Text encoding family of a text file.
    /// </summary>
    public enum TextFileType
    {
        Ansi,
        Unicode
    }

    #endregion Nested type: TextFileType
}
