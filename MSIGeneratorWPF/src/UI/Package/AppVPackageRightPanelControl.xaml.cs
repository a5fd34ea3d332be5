namespace MSIGeneratorWPF.UI.Package
{
    /// <summary>
    /// Interaction logic for AppVPackageRightPanelControl.xaml
    /// </summary>
    public partial class AppVPackageRightPanelControl
    {
        public AppVPackageRightPanelControl()
        {
            // Loads the right panel layout defined in XAML.
            InitializeComponent();
        }
    }
}
