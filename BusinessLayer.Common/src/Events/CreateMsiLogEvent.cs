namespace BusinessLayer.Common.Events
{
    /// <summary>
    /// A log line of a package build (MSI, MST, App-V) that the build sends to the editor, which
    /// shows it in its build log.
    /// </summary>
    public class CreateMsiLogEvent : BasicLogEvent
    {
        public CreateMsiLogEvent(LogType type, string step, string description = "")
            : base(type, step, description)
        {
        }
    }
}
