/*
 * Code-behind for the add-feature dialog window; its constructor does nothing beyond loading the
 * layout declared in the matching XAML through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using MSIGeneratorWPF.UI.Wizards.Tailoring;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.Infrastructure;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using PACE.Common.MessageBox;

namespace MSIGeneratorWPF.UI.Wizards.TailoringViews
{
    /// <summary>
    /// Interaction logic for AddNewFeatureWindow.xaml
    /// </summary>
    public partial class AddNewFeatureWindow
    {
        public AddNewFeatureWindow()
        {
            InitializeComponent();
        }
    }
}
