using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.UI.Wizards
{
    /// <summary>
    /// Base for the tailoring steps, supplying localised button captions. TailoringWizard casts the
    /// current step to this type.
    /// </summary>
    class GeneratorWizardStepViewModelBase : Tordadex.MsiEditor.Wpf.ViewModels.Core.WizardStepViewModelBase
    {
        /// <summary>
        /// Override to return true to keep Next from leaving the step.
        /// </summary>
        public virtual bool IsNextStepBlocked
        {
            get { return false; }
        }

        public override string CancelBtnContent
        {
            get { return Messages.GetText("WizardCancelBtn"); }
        }

        public override string BackBtnContent
        {
            get { return Messages.GetText("WizardBackBtn"); }
        }

        public override string NextBtnContent
        {
            get { return Messages.GetText("WizardNextBtn"); }
        }

        public override string FinishBtnContent
        {
            get { return Messages.GetText("WizardFinishBtn"); }
        }
    }
}
