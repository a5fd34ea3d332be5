namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The settings wrapper as the settings window saves it.
    /// </summary>
    public interface IConfigurationWrapper
    {
        /// <summary>
        /// Writes the edited settings to the per-user configuration.
        /// </summary>
        void Persist();
    }
}
