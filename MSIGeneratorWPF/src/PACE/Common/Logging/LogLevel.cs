namespace PACE.Common.Logging
{
    /// <summary>
    /// Severity of a line written through <see cref="Logger.Log(LogLevel, string, object[])"/>.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }
}
