/*
 * Code-behind for the printers tab; its constructor only loads the XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF.UI.MainTabs.SysResources
{
    /// <summary>
    /// Interaction logic for PrintersTabControl.xaml
    /// </summary>
    public partial class PrintersTabControl
    {
        public PrintersTabControl()
        {
            InitializeComponent();
        }
    }
}
