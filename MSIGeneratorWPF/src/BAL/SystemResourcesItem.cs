namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// The kinds of system resources that the editor's System Resources tab lists beside the file
    /// and registry trees.
    /// </summary>
    public class SystemResourcesItem
    {
        /// <summary>
        /// Numbered from 1: a name that is no resource type parses to 0, which is none of them.
        /// </summary>
        public enum SystemResourceType
        {
            Service = 1,
            Printer,
            NetworkDrive,
            NetworkConnection,
            EnvVar
        }
    }
}
