using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// "-a3" and "-mst": builds the package from an existing diff file without user input.
    /// </summary>
    public class AutoCreateMSI : ICmdLineCommand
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
