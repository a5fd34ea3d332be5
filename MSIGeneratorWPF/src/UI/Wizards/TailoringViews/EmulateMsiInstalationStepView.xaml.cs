/*
 * Code-behind for the emulated-installation step: each time the view raises Loaded, it calls
 * Activate on its DataContext if that implements IActivateable.
 */
using System.Windows;
using System.Windows.Controls;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace MSIGeneratorWPF.UI.Wizards.TailoringViews
{
    /// <summary>
    /// Interaction logic for EmulateMsiInstalationStepView.xaml
    /// </summary>
    public partial class EmulateMsiInstalationStepView
    {
        public EmulateMsiInstalationStepView()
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
