using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// "-snapshot [copy]": takes a standalone first snapshot in the snapshot folder.
    /// </summary>
    public class AutoSnapshoting : ICmdLineCommand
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
