namespace MSIGeneratorWPF.Configurations.Commands
{
    /// <summary>
    /// A command that CmdArgs.Parse returns for the command line. The work itself is done by the
    /// handlers that app.xaml.cs attaches to the command class's static events in
    /// RegisterCommands; Execute only raises them.
    /// </summary>
    public interface ICmdLineCommand
    {
        /// <summary>
        /// Raises the command's handlers: first BeforeExecute (where the command has one), then
        /// OnExecute.
        /// </summary>
        void Execute();
    }
}
