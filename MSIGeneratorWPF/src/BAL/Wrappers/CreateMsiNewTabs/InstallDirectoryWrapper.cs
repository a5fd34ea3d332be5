namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The view-model of the choice of the package's install folder for one package creation run;
    /// the package context creates it when it is first used.
    /// </summary>
    public class InstallDirectoryWrapper : BasicWrapper
    {
        private readonly CreatePackageContext packageContext;

        public InstallDirectoryWrapper(CreatePackageContext packageContext)
        {
            this.packageContext = packageContext;
        }
    }
}
