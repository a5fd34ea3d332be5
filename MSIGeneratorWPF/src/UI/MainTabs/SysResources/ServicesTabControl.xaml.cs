/*
 * Code-behind for the services tab; its constructor only loads the XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF.UI.MainTabs.SysResources
{
    /// <summary>
    /// Interaction logic for ServicesTabControl.xaml
    /// </summary>
    public partial class ServicesTabControl
    {
        public ServicesTabControl()
        {
            InitializeComponent();
        }
    }
}
