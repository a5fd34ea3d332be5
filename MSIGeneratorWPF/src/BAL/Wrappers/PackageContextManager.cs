using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// Holds the package context that the capture screens and the editor share: the packages and
    /// logs found while capturing, the vendor packages detected and the transform's name and path.
    /// </summary>
    public class PackageContextManager
    {
        private static readonly PackageContextManager instance = new PackageContextManager();

        private readonly CreatePackageContext context = new CreatePackageContext();

        public static PackageContextManager Instance
        {
            get { return instance; }
        }

        public CreatePackageContext GetContext()
        {
            return context;
        }
    }
}
