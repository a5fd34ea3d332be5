using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// A single existing file on the command line: opens it as a project. app.xaml.cs opens it
    /// after the licence check instead of calling Execute.
    /// </summary>
    public class OpenDiffFile : ICmdLineCommand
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
