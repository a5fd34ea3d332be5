using System;
using System.Windows;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;

namespace MSIGeneratorWPF.UI.Wizards
{
    /// <summary>
    /// The window of a wizard: the wizard (a WizardViewModelBase) is its DataContext, each step is
    /// shown by the view its type has in the window's resources, and the window closes when the
    /// wizard asks for it.
    /// </summary>
    public partial class WizardWindowCore : Window
    {
        public WizardWindowCore()
        {
            InitializeComponent();

            DataContextChanged += (sender, e) =>
            {
                var oldWizard = e.OldValue as WizardViewModelBase;
                if (oldWizard != null)
                {
                    oldWizard.RequestClose -= WizardRequestClose;
                }

                var newWizard = e.NewValue as WizardViewModelBase;
                if (newWizard != null)
                {
                    newWizard.RequestClose += WizardRequestClose;
                }
            };
        }

        private void WizardRequestClose(object sender, EventArgs e)
        {
            Close();
        }
    }
}
