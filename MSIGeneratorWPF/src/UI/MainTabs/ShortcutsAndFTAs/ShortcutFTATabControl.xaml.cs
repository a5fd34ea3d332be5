/*
 * Tab control whose code-behind does nothing beyond loading its XAML layout.
 */
using System.Windows.Controls;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for ShortcutFTATabControl.xaml
    /// </summary>
    public partial class ShortcutFtaTabControl
    {
        public ShortcutFtaTabControl()
        {
            InitializeComponent();
        }
    }
}
