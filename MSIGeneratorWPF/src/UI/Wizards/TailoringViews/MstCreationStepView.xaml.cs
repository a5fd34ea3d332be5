/*
 * Code-behind for the MST creation step: on each Loaded event it calls Activate on the DataContext
 * when that implements IActivateable.
 */
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace MSIGeneratorWPF.UI.Wizards.TailoringViews
{
    /// <summary>
    /// Interaction logic for MstCreationStepView.xaml
    /// </summary>
    public partial class MstCreationStepView
    {
        public MstCreationStepView()
        {
            InitializeComponent();

            // Loaded can fire again when the view is re-attached, so Activate may run more than
            // once.
            Loaded += (s, e) =>
                {
                    var contextAsActivableService = DataContext as IActivateable;
                    if (contextAsActivableService != null)
                    {
                        contextAsActivableService.Activate();
                    }
                };
        }
    }
}
