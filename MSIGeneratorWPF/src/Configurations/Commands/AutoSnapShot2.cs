using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// "-a2 &lt;snapshot folder&gt; &lt;diff folder&gt; &lt;package&gt; [filters]": takes the second snapshot of
    /// an unattended capture with the merged exclusion list.
    /// </summary>
    public class AutoSnapShot2 : ICmdLineCommand
    {
        private readonly string snapshotFolder;

        /// <summary>
        /// Keeps the snapshot folder with the command. The handlers read the same folder from
        /// SnapshotConfiguration, where CmdArgs.Parse has already written it.
        /// </summary>
        public AutoSnapShot2(string snapshotFolder)
        {
            this.snapshotFolder = snapshotFolder;
        }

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
