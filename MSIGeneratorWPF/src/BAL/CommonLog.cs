namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// One line of the process log that a window shows while a long job runs (the build log of the
    /// editor, the capture log): its kind, the step it reports and an optional description. The
    /// newest line is inserted first.
    /// </summary>
    public class CommonLog
    {
        /// <summary>
        /// A line of the log of the window <paramref name="form"/>; the line is kept in that
        /// window's list, so the window itself is not stored.
        /// </summary>
        public CommonLog(FormName form, LogType type, string step, string description)
        {
            Type = type;
            Step = step;
            Description = description;
        }

        public LogType Type { get; private set; }

        public string Step { get; private set; }

        public string Description { get; private set; }

        /// <summary>
        /// The line as a window shows it in a message: the step, followed by " - " and the
        /// description when there is one.
        /// </summary>
        public string StepForShow
        {
            get { return string.IsNullOrEmpty(Description) ? Step : Step + " - " + Description; }
        }
    }
}
