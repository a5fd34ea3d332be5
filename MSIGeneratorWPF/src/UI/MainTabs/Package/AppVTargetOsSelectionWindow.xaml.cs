/*
 * Window whose code-behind does nothing but load its XAML, so its layout and bindings are all
 * defined in markup.
 */
using System.Windows;

namespace MSIGeneratorWPF.UI.MainTabs.Package
{
    /// <summary>
    /// Interaction logic for AppVTargetOsSelectionWindow.xaml
    /// </summary>
    public partial class AppVTargetOsSelectionWindow
    {
        public AppVTargetOsSelectionWindow()
        {
            InitializeComponent();
        }
    }
}
