using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// "-std &lt;snapshot 1&gt; &lt;snapshot 2&gt; &lt;diff file&gt;": compares two existing snapshots into
    /// a diff file.
    /// </summary>
    public class SysTrace : ICmdLineCommand
    {
        /// <summary>
        /// Raised first by Execute; RegisterCommands creates the command's form here.
        /// </summary>
        public static event Action BeforeExecute;

        /// <summary>
        /// Raised after BeforeExecute; the handler does the command's work.
        /// </summary>
        public static event Action OnExecute;

        public void Execute()
        {
            BeforeExecute?.Invoke();
            OnExecute?.Invoke();
        }
    }
}
