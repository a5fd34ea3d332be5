namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The program's settings view-model (FormName.Configuration): the settings of
    /// <see cref="ConfigurationWrapper_v3_0"/>, which it is. Pools gives one instance for both
    /// settings windows, so the profile editor, the regular expression lists and the editor's
    /// exclusion menu see what either window changes.
    /// </summary>
    public class ConfigurationWrapper : ConfigurationWrapper_v3_0, IConfigurationWrapper
    {
        /// <summary>
        /// The settings being edited. The callers reach them through ConfigModel; this wrapper
        /// holds them itself.
        /// </summary>
        public ConfigurationWrapper_v3_0 ConfigModel
        {
            get { return this; }
        }
    }
}
