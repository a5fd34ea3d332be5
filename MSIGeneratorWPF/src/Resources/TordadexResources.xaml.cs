namespace MSIGeneratorWPF.Resources
{
    using System.Windows;

    /// <summary>
    /// The resources of the Tordadex edition of the program, merged into the application's
    /// resources at start (like <see cref="HighsystemResources"/> for another edition).
    /// </summary>
    public partial class TordadexResources : ResourceDictionary
    {
        /// <summary>
        /// Needed because the resource dictionary XAML names this class through x:Class.
        /// </summary>
        public TordadexResources()
        {
        }
    }
}
