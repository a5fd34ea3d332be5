using System;

namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// "-p &lt;diff&gt; &lt;msi&gt; [profile] [-s]": builds an MSI from an existing diff file.
    /// </summary>
    public class CreateMsiFromExisting : ICmdLineCommand
    {
        private readonly string diffFileLocation;
        private readonly string msiFileName;
        private readonly string profileName;
        private readonly bool isSilenceMode;

        /// <summary>
        /// Keeps the parsed values with the command. The handlers read the same values from
        /// GeneralConfiguration, where CmdArgs.Parse has already written them.
        /// </summary>
        public CreateMsiFromExisting(string diffFileLocation, string msiFileName, string profileName, bool isSilenceMode)
        {
            this.diffFileLocation = diffFileLocation;
            this.msiFileName = msiFileName;
            this.profileName = profileName;
            this.isSilenceMode = isSilenceMode;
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
