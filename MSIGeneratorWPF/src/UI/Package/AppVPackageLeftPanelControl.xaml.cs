namespace MSIGeneratorWPF.UI.Package
{
    /// <summary>
    /// Interaction logic for AppVPackageLeftPanelControl.xaml
    /// </summary>
    public partial class AppVPackageLeftPanelControl
    {
        public AppVPackageLeftPanelControl()
        {
            // Loads the left panel layout defined in XAML.
            InitializeComponent();
        }
    }
}
