using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// "-m &lt;folder&gt;": opens the waiting-for-user-action screen that monitors MSI installations.
    /// </summary>
    public class AutoMonitoring : ICmdLineCommand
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
