using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// "-a4": the whole unattended cycle, which starts with the first snapshot.
    /// </summary>
    public class FullCircleForMsiGenerator : ICmdLineCommand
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
