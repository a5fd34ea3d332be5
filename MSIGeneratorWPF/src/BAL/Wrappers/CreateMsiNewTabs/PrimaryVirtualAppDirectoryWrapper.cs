namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// The view-model of the choice of the primary virtual application directory of an App-V 5
    /// package for one package creation run; the package context creates it when it is first used.
    /// </summary>
    public class PrimaryVirtualAppDirectoryWrapper : BasicWrapper
    {
        private readonly CreatePackageContext packageContext;

        public PrimaryVirtualAppDirectoryWrapper(CreatePackageContext packageContext)
        {
            this.packageContext = packageContext;
        }
    }
}
