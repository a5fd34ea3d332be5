using System.Windows;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for EditFTAWindow.xaml
    /// </summary>
    public partial class EditFtaWindow
    {
        /// <summary>
        /// Window with no code-behind logic beyond loading its XAML.
        /// </summary>
        public EditFtaWindow()
        {
            InitializeComponent();
        }
    }
}
