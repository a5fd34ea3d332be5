/*
 * Code-behind for the MSI package view; its constructor loads the XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows;
namespace MSIGeneratorWPF.UI.Package
{
    /// <summary>
    /// Interaction logic for MsiPackageControl.xaml
    /// </summary>
    public partial class MsiPackageControl
    {
        public MsiPackageControl()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
