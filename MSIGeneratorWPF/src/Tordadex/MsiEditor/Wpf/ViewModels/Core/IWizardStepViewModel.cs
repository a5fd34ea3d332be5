using System;
using System.ComponentModel;

namespace Tordadex.MsiEditor.Wpf.ViewModels.Core
{
    /// <summary>
    /// A page of a wizard: its titles and button captions, whether the wizard may move on, go
    /// back or cancel from it, and the moves it asks the wizard for.
    /// </summary>
    public interface IWizardStepViewModel : INotifyPropertyChanged
    {
        string DisplayName { get; }

        string StepHeader { get; }

        /// <summary>
        /// Whether the step's input lets the wizard move on.
        /// </summary>
        bool IsValid { get; }

        bool CanGoBack { get; }

        bool CanCancel { get; }

        /// <summary>
        /// When set and true, going back from a later step passes over this one.
        /// </summary>
        Func<bool> SkipOnBack { get; }

        string CancelBtnContent { get; }

        string BackBtnContent { get; }

        string NextBtnContent { get; }

        string FinishBtnContent { get; }

        /// <summary>
        /// The step asks the wizard to move to the next step.
        /// </summary>
        event EventHandler NextStepRequested;

        /// <summary>
        /// The step asks the wizard to go back to the previous step.
        /// </summary>
        event EventHandler PrevStepRequested;

        /// <summary>
        /// The step changed something the wizard's own state depends on (e.g. whether it can finish).
        /// </summary>
        event EventHandler WizardParamsChanged;
    }
}
