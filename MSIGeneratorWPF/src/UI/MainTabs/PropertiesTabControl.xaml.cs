/*
 * Code-behind for the properties tab; its constructor only loads the XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MSIGeneratorWPF.Utils;

namespace MSIGeneratorWPF.UI.MainTabs
{
    /// <summary>
    /// Interaction logic for PropertiesTabControl.xaml
    /// </summary>
    public partial class PropertiesTabControl
    {
        public PropertiesTabControl()
        {
            InitializeComponent();
        }
    }
}
