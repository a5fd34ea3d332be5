namespace AppV5FormatConverter
{
    /// <summary>
    /// The kind of a progress report.
    /// </summary>
    public enum ProgressMessageType
    {
        /// <summary>
        /// A step of the conversion.
        /// </summary>
        Log,

        /// <summary>
        /// Something the user should know about.
        /// </summary>
        Warning
    }
}
