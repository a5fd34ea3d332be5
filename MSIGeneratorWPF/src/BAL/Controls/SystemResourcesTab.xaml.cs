using System.Windows.Controls;

namespace MSIGeneratorWPF.BAL.Controls
{
    /// <summary>
    /// Interaction logic for SystemResourcesTab.xaml
    /// </summary>
    public partial class SystemResourcesTab : UserControl
    {
        /// <summary>
        /// Holds only the services and printers lists declared in its XAML.
        /// </summary>
        public SystemResourcesTab()
        {
            this.InitializeComponent();
        }
    }
}
