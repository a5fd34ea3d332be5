/*
 * Drives the four-step tailoring wizard. The steps are select MSI, emulate installation, review
 * captured changes and create the MST. All of them share one lazily created
 * TailoringWizardContext. On finish, it builds a transform from the context's properties,
 * features, install level and directories. It reports build errors in a dialog, then may launch an
 * external editor on the result. Navigation is guarded: a step can block moving forward, going
 * back from the captured-changes step asks for confirmation, and cancelling asks the user to
 * confirm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BusinessLayer.ExternalTools;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using MSIGeneratorWPF.UI.Wizards.Tailoring;
using PACE.Common.Logging;
using PACE.Common.UI;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Tailoring;
using PACE.Common.MessageBox;

namespace MSIGeneratorWPF.UI.Wizards
{
    class TailoringWizard : WizardViewModelBase
    {
        private TailoringWizardContext context;

        public TailoringWizard()
            : base(false)
        {
            WizardWindowTitle = Messages.GetText("TailoringWizardWindowTitle");
            SetIsBusyValue(false);
        }

        /// <summary>
        /// Contect for all Wizard steps
        /// </summary>
        public TailoringWizardContext Context
        {
            get
            {
                // Created on first access and then reused, so every step and the finalizer see the
                // same state.
                return context ?? (context = new TailoringWizardContext());
            }
        }

        /// <summary>
        /// Worker to be executed when wizard done its work.
        /// This worker produce new MST (transform), save it to file and starts the MSI editor if it is needed.
        /// </summary>
        public override Action DoOnFinalize
        {
            get { return CompleteTailoringAsync; }
        }

        protected override void MoveToNextPage()
        {
            // Precondition: the current step must derive from GeneratorWizardStepViewModelBase,
            // otherwise the cast throws.
            var nextPageMustBeBlocked = ((GeneratorWizardStepViewModelBase)CurrentStep).IsNextStepBlocked;

            // A blocked step returns without advancing and without any message.
            if (nextPageMustBeBlocked)
            {
                return;
            }

            base.MoveToNextPage();
        }

        /// <summary>
        /// Worker to be executed when wizard done its work 
        /// This worker produce new MST (transform), save it to file and starts the MSI editor if it is needed.
        /// </summary>
        private void CompleteTailoringAsync()
        {
            SetProgressMessage(Messages.GetText("TailoringMstCreationMessage"));
            // Hides the progress Cancel button while the MST is built, even though a cancel action
            // is registered next.
            SetIsVisibleCancelAtProgress(false);
            SetCancelProgressAction(CancelCompleteTailoring);
            SetIsBusyValue(true);

            // Reads the field rather than Context, so the log shows null if the context was never
            // created.
            Logger.Log(LogLevel.Info, string.Format("[UserAction] Save tailoring result {0}", context == null ? null : context.MstFilePath));
            
            try
            {
                // Builds the transform from the MSI and the changes collected by the steps, then
                // writes it to MstFilePath.
                MstBuilder.BuildMstBasedOnChanges(
                    Context.MsiFilePath, 
                    Context.MstFilePath,
                    Context.Properties,
                    Context.Features, 
                    Context.MsiRunResults.FinalInstallLevel,
                    Context.Directories
                    );
            }
            catch (Exception err)
            {
                // The error is logged and shown, then execution continues into the finally block.
                Logger.Log(LogLevel.Error, err, Messages.GetText("TailoringMstBuildError"));
                PACE.Common.MessageBox.PaceMessageBox.Show(
                    Messages.GetText("ERROR"),
                    Messages.GetText("TailoringMstBuildError"),
                    PACE.Common.MessageBox.PaceMessageBoxImage.Error
                );
            }
            finally
            {
                // Runs whether or not the build succeeded, so the busy state is cleared and the
                // editor may still be started.
                SetIsBusyValue(false);

                if (context.IsEditorStartNeeded)
                {
                    // Tailoring wizard has been started from Main view 
                    if (!MsiEditorTool.StartEditor(context.MstFilePath, context.MsiFilePath))
                    {
                        // Here warning show if there is no installed editor
                        PaceMessageBox.Show("Warning",
                                                 "There is no application installed on your computer that can open package for editing.",
                                                 PaceMessageBoxButtons.OK,
                                                 PaceMessageBoxImage.Warning);
                    }
                }
            }
        }

        private void CancelCompleteTailoring()
        {
            // Only clears the busy indicator; it does not stop MstBuilder.
            SetIsBusyValue(false);
        }
        
        protected override bool CanFinalizeWizard
        {
            get
            {
                // The context check runs only when the base allows finishing.
                bool result = base.CanFinalizeWizard 
                    && Context.CanFinalyze();
                // Each read also updates the Finish command's enabled state, so it stays in step
                // with the returned value.
                CanFinishCommandBeExecuted = result;
                return result;
            }
        }
        
        protected override IEnumerable<IWizardStepViewModel> CreateSteps()
        {
            // List order sets the page order; each step receives the same shared context.
            return new List<IWizardStepViewModel>()
                {                   
                    new SelectMsiStep(Context)
                    , new EmulateMsiInstalationStep(Context)
                    , new CapturedChangesStep(Context)
                    , new MstCreationStep(Context)
                };
        }

        public override string CurrentScenarioHeader
        {
            get
            {
                // An empty header is shown when there is no current step.
                return CurrentStep != null ? CurrentStep.StepHeader : string.Empty;
            }
        }

        protected override void DoCancel()
        {
            // Only an explicit Yes closes the wizard; No leaves it open.
            if (
            PaceMessageBox.Show(
                Messages.GetText("WizardCloseConfirmationTitle"), 
                Messages.GetText("WizardCloseConfirmationMessage"),
                PACE.Common.MessageBox.PaceMessageBoxButtons.YesNo, 
                PACE.Common.MessageBox.PaceMessageBoxImage.Question
                ) == PaceMessageBoxResult.Yes
                )
            {
                base.DoCancel();
            }
        }

        protected override void MoveToPrevPage()
        {
            // Only leaving the captured-changes step needs confirmation; any answer other than No
            // moves back.
            if ((CurrentStep is CapturedChangesStep) && PaceMessageBox.Show(
                Messages.GetText("WizardCloseConfirmationTitle"),
                Messages.GetText("TailoringWizardMoveBackFromCpatureChangesMessage"),
                PACE.Common.MessageBox.PaceMessageBoxButtons.YesNo
                ) == PaceMessageBoxResult.No )
                return;

            base.MoveToPrevPage();
        }
    }
}
