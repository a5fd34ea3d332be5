namespace MSIGeneratorWPF.UI.Package
{
    /// <summary>
    /// Interaction logic for MstPackageControl.xaml
    /// </summary>
    public partial class MstPackageControl
    {
        public MstPackageControl()
        {
            // Loads the layout defined in XAML.
            InitializeComponent();
        }
    }
}
