using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// "-s2 &lt;workflow&gt; &lt;snapshot folder&gt; &lt;profile&gt; &lt;package&gt;": resumes a capture at
    /// the waiting-for-user-action step, for example after a reboot.
    /// </summary>
    public class WaitingUserAction : ICmdLineCommand
    {
        /// <summary>
        /// Raised by Execute; the handler does the command's work.
        /// </summary>
        public static event Action OnExecute;

        public void Execute()
        {
            OnExecute?.Invoke();
        }
    }
}
