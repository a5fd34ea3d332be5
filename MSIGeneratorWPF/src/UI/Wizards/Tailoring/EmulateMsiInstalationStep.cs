/*
 * Runs the MSI tailoring emulation in the background when the step is activated and turns the
 * outcome into the property, directory and feature lists of the shared context. Activate clears
 * those lists and starts StartEmulatingAsync without awaiting it. StartEmulatingAsync locks
 * navigation and runs ProceedTailoring on a worker thread. On an error, a user cancel or failed
 * launch conditions it unlocks and goes back a step; otherwise AnalyzeResultAsync works out the
 * final install level, fills the context and advances. StepName carries the progress text.
 */
using BusinessLayer.Tailoring;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using PACE.Common.Logging;
using PACE.Common.MessageBox;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Messages = BusinessLayer.Common.Messaging.Messages;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    internal class EmulateMsiInstalationStep : GeneratorWizardStepViewModelBase, IActivateable
    {
        private readonly TailoringWizardContext _context;
        /// <summary>
        /// False while the emulation runs and true once it ends; the value is exposed through
        /// IsValid.
        /// </summary>
        private bool _isValid;
        private bool _isRuning;
        private ICommand rerunCommand;
        private string _stepName;

        public EmulateMsiInstalationStep(TailoringWizardContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            _context = context;
        }

        public TailoringWizardContext Context
        {
            get { return _context; }
        }

        public override string DisplayName
        {
            get { return Messages.GetText("TailoringWizardEmulationStepTitle"); }
        }

        public override string StepHeader
        {
            get { return Messages.GetText("TailoringWizardEmulationStepHeader"); }
        }

        public void Activate()
        {
            // Results are only ever added to these lists, so they are emptied first to keep a
            // rerun from appending to the previous run's entries.
            _context.Properties.Clear();
            _context.Features.Clear();
            _context.Directories.Clear();
            _context.AllFeatures.Clear();

            // SkipOnBack is set to a delegate that always returns true.
            SkipOnBack = () => true;
            //Hack because Activate method is not async
#pragma warning disable 4014
            StartEmulatingAsync(null);
#pragma warning restore 4014
        }

        #region BusyIndicator

        public bool IsRuning
        {
            get { return _isRuning; }
            private set
            {
                _isRuning = value;
                OnPropertyChanged(() => IsRuning);
            }
        }

        #endregion

        #region Emulation

        /// <summary>
        /// Being async void, any exception thrown after the try block, such as the null-result
        /// check, goes to the synchronization context rather than to a caller.
        /// </summary>
        private async void StartEmulatingAsync(object args)
        {
            StepName = Messages.GetText("Tailor_Step2Progress1"); ;
            // Navigation is locked here and unlocked again by ResetBusyState on each branch below
            // that returns early.
            SetBussyState();
            IsRuning = true;

            ProcessingResult result;
            try
            {
                // WriteLogs is forced to true before launch, so the emulation writes logs whatever
                // the flag held before.
                _context.WriteLogs = true;
                result =
                    await
                        LaunchTailoringAsync(_context.MsiFilePath, _context.MSIParams, _context.IsIgnoreLaunchCondition, _context.WriteLogs, _context.AppliedMstFilePath);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, Messages.GetText("TailoringProcessError"));
                PaceMessageBox.Show(Messages.GetText("ERROR"), Messages.GetText("TailoringProcessError"), PaceMessageBoxImage.Error);

                ResetBusyState();
                WantsPrevStep();
                return;
            }

            StepName = Messages.GetText("Tailor_Step2Progress2"); ;

            if (result == null)
                throw new InvalidOperationException();

            // The result is compared with predefined static results. A cancel shows a message
            // first; failed launch conditions go back without one.
            if (result.Equals(ProcessingResult.CanceledByUserResult))
            {
                PaceMessageBox.Show(Messages.GetText("INFORMATION"), Messages.GetText("TailoringUserCancelActionMessage"),
                    PaceMessageBoxImage.Information);

                ResetBusyState();
                WantsPrevStep();
                return;
            }

            if (result.Equals(ProcessingResult.LaunchConditionsNotPassedResult))
            {
                ResetBusyState();
                WantsPrevStep();
                return;
            }

            // Not awaited; AnalyzeResultAsync is async void and handles its own errors and
            // navigation.
            AnalyzeResultAsync(result);
        }

        private async void AnalyzeResultAsync(ProcessingResult result)
        {
            int? finalInstallLevel = TailoringHandler.GetFinalInstallLevel(result);

            // Without a final install level the analysis cannot run, so the step reports an error
            // and returns to the previous step.
            if (!finalInstallLevel.HasValue)
            {
                PaceMessageBox.Show(Messages.GetText("ERROR"), Messages.GetText("TailoringInstallLevelAbsenceMessage"), PaceMessageBoxImage.Error);
                ResetBusyState();
                WantsPrevStep();
                return;
            }

            try
            {
                // The comparison and list building run on a thread-pool thread. MsiRunResults is
                // stored only after all four lists are filled.
                await Task.Run(() =>
                {
                    CompareResult analysisResult = TailoringHandler.AnalyzeInstallResults(result, finalInstallLevel.Value);

                    TailoringResultHelper.GetPropertiesList(analysisResult).ForEach(changedProperty => _context.Properties.Add(changedProperty));
                    TailoringResultHelper.GetDirectoriesList(analysisResult).ForEach(changedDirectory => _context.Directories.Add(changedDirectory));
                    TailoringResultHelper.GetChangedFeaturesList(analysisResult).ForEach(changedFeature => _context.Features.Add(changedFeature));
                    TailoringResultHelper.GetAllFeaturesList(result, finalInstallLevel.Value).
                        ForEach(feature => _context.AllFeatures.Add(feature));

                    _context.MsiRunResults = analysisResult;
                });

                // This continuation resumes on the captured context, so navigation moves on only
                // after the background work has finished without throwing.
                ResetBusyState();
                WantsNextStep();
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, Messages.GetText("TailoringResultAnalyzingError"));
                PaceMessageBox.Show(Messages.GetText("ERROR"), Messages.GetText("TailoringResultAnalyzingError"), PaceMessageBoxImage.Error);

                ResetBusyState();
                WantsPrevStep();
            }
        }

        public override bool IsValid
        {
            get
            {
                return _isValid;
            }
        }

        /// <summary>
        /// Clears IsValid and disables Back and Cancel together; ResetBusyState restores all three.
        /// </summary>
        private void SetBussyState()
        {
            _isValid = false;
            OnPropertyChanged(() => IsValid);
            CanGoBack = false;
            CanCancel = false;
        }

        private void ResetBusyState()
        {
            _isValid = true;
            OnPropertyChanged(() => IsValid);
            CanGoBack = true;
            CanCancel = true;
        }

        private static async Task<ProcessingResult> LaunchTailoringAsync(string msiPath,
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> arguments, bool ignoreLaunchConditions, bool writeLogs, string mstPath)
        {

                // ProceedTailoring runs on the thread pool so the emulation does not block the
                // caller's thread.
                ProcessingResult processingResult = await Task.Run<ProcessingResult>(() => TailoringHandler.ProceedTailoring(msiPath, arguments, ignoreLaunchConditions, writeLogs, mstPath));
                return processingResult;
        }

        #endregion

        public ICommand RerunCommand
        {
            get { return rerunCommand ?? (rerunCommand = new BaseCommand(RerunCommandExecute)); }
        }

        /// <summary>
        /// Rerunning calls Activate again, which clears the lists and restarts the emulation.
        /// </summary>
        private void RerunCommandExecute(object parameter)
        {
            Activate();
        }

        public string StepName
        {
            get { return _stepName; }
            private set
            {
                _stepName = value;
                this.OnPropertyChanged(() => StepName);
            }
        }

    }
}
