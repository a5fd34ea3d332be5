namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// The kind of a line of a window's process log (<see cref="CommonLog"/>).
    /// </summary>
    public enum LogType
    {
        Info,
        Debug,
        Warning,
        Error
    }
}
