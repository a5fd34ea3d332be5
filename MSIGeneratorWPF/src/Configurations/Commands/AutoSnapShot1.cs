using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// "-a1 &lt;snapshot folder&gt; [copy]": takes the first snapshot of an unattended capture.
    /// </summary>
    public class AutoSnapShot1 : ICmdLineCommand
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
