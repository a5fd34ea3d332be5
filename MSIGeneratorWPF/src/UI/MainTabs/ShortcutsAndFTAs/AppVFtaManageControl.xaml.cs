namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for AppVFtaManageControl.xaml
    /// </summary>
    public partial class AppVFtaManageControl
    {
        public AppVFtaManageControl()
        {
            // Loads the file association layout defined in XAML.
            InitializeComponent();
        }
    }
}
