using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// Takes the second snapshot in the snapshot folder with the configured exclusion list.
    /// RegisterCommands wires it; CmdArgs.Parse does not return it.
    /// </summary>
    public class CreateSnapshot : ICmdLineCommand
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
