using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for FTAManageControl.xaml
    /// </summary>
    public partial class FtaManageControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; no handlers are defined here.
        /// </summary>
        public FtaManageControl()
        {
            InitializeComponent();
        }
    }
}
