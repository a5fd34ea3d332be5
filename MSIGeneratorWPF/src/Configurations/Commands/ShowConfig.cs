using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// "-o", "/config" or "-config": opens the configuration window.
    /// </summary>
    public class ShowConfig : ICmdLineCommand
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
