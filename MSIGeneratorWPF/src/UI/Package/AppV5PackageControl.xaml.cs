namespace MSIGeneratorWPF.UI.Package
{
    /// <summary>
    /// The editor's App-V 5 panel: the name and folder of the package that the App-V 5 build
    /// writes.
    /// </summary>
    public partial class AppV5PackageControl
    {
        public AppV5PackageControl()
        {
            InitializeComponent();
        }
    }
}
