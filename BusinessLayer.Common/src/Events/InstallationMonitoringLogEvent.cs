namespace BusinessLayer.Common.Events
{
    /// <summary>
    /// A log line of the capture (snapshots and compare). The monitoring and wait screens collect
    /// these while a snapshot runs; an Error line makes the step fail with its Step as the message.
    /// </summary>
    public class InstallationMonitoringLogEvent : BasicLogEvent
    {
        public InstallationMonitoringLogEvent(LogType type, string step, string description = "")
            : base(type, step, description)
        {
        }
    }
}
