namespace PACE.Common.Logging
{
    /// <summary>
    /// Severity of a line written through <see cref="Logger.Log(LogLevel, string, object[])"/>.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        /// <summary>
        /// The same level as <see cref="Warn"/>; callers use both names.
        /// </summary>
        Warning = Warn,
        Error,
        Fatal
    }
}
