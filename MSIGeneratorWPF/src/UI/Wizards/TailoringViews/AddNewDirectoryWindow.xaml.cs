/*
 * Code-behind for the add-directory dialog; the constructor only loads the XAML layout through
 * InitializeComponent.
 */
using System.Windows;
using MSIGeneratorWPF.Infrastructure;
using BusinessLayer.Common.Messaging;
using PACE.Common.MessageBox;

namespace MSIGeneratorWPF.UI.Wizards.TailoringViews
{
    /// <summary>
    /// Interaction logic for AddNewDirectoryWindow.xaml
    /// </summary>
    public partial class AddNewDirectoryWindow
    {
        public AddNewDirectoryWindow()
        {
            InitializeComponent();
        }
    }
}
