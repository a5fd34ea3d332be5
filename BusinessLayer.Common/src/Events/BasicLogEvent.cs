namespace BusinessLayer.Common.Events
{
    /// <summary>
    /// One line of a process log that is sent to the screens through the messenger: its kind, the
    /// step it reports and an optional description.
    /// </summary>
    public class BasicLogEvent
    {
        /// <summary>
        /// The kind of a log line.
        /// </summary>
        public enum LogType
        {
            Info,
            Debug,
            Warning,
            Error
        }

        public BasicLogEvent(LogType type, string step, string description)
        {
            Type = type;
            Step = step;
            Description = description;
        }

        public LogType Type { get; private set; }

        public string Step { get; private set; }

        public string Description { get; private set; }
    }
}
