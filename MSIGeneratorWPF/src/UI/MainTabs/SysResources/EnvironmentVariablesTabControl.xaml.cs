namespace MSIGeneratorWPF.UI.MainTabs.SysResources
{
    /// <summary>
    /// Interaction logic for EnvironmentVariablesTabControl.xaml
    /// </summary>
    public partial class EnvironmentVariablesTabControl 
    {
        public EnvironmentVariablesTabControl()
        {
            // All behaviour of this tab is defined in XAML.
            InitializeComponent();
        }
    }
}
