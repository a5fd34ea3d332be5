using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using MSIGeneratorWPF;

namespace Tordadex.MsiEditor.Wpf.ViewModels.Core
{
    /// <summary>
    /// Base of a wizard: the steps in page order, the current step, the Next, Back, Cancel and
    /// Finish commands, and a busy state with a progress message for the work done on Finish.
    /// The steps are created on first use. The wizard's window closes on RequestClose.
    /// </summary>
    public abstract class WizardViewModelBase : INotifyPropertyChanged
    {
        private readonly bool _closeBeforeFinalize;
        private ReadOnlyCollection<IWizardStepViewModel> _steps;
        private IWizardStepViewModel _currentStep;
        private string _wizardWindowTitle;
        private bool _isBusy;
        private string _progressMessage;
        private bool _isVisibleCancelAtProgress = true;
        private Action _cancelProgressAction;
        private bool _canFinishCommandBeExecuted;
        private ICommand _nextCommand;
        private ICommand _backCommand;
        private ICommand _cancelCommand;
        private ICommand _finishCommand;
        private ICommand _cancelProgressCommand;

        /// <summary>
        /// With closeBeforeFinalize the window closes as soon as Finish is pressed; else it stays,
        /// busy, until the work of DoOnFinalize is done.
        /// </summary>
        protected WizardViewModelBase(bool closeBeforeFinalize)
        {
            _closeBeforeFinalize = closeBeforeFinalize;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The wizard is finished or cancelled: its window is to close.
        /// </summary>
        public event EventHandler RequestClose;

        public string WizardWindowTitle
        {
            get { return _wizardWindowTitle; }
            protected set
            {
                _wizardWindowTitle = value;
                OnPropertyChanged("WizardWindowTitle");
            }
        }

        public ReadOnlyCollection<IWizardStepViewModel> Steps
        {
            get
            {
                EnsureSteps();
                return _steps;
            }
        }

        public IWizardStepViewModel CurrentStep
        {
            get
            {
                EnsureSteps();
                return _currentStep;
            }
            private set
            {
                _currentStep = value;
                OnPropertyChanged("CurrentStep");
                OnPropertyChanged("CurrentScenarioHeader");
                UpdateWizardParams();
            }
        }

        public virtual string CurrentScenarioHeader
        {
            get { return CurrentStep != null ? CurrentStep.DisplayName : string.Empty; }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
        }

        public string ProgressMessage
        {
            get { return _progressMessage; }
        }

        public bool IsVisibleCancelAtProgress
        {
            get { return _isVisibleCancelAtProgress; }
        }

        /// <summary>
        /// Whether Finish is enabled; set from CanFinalizeWizard whenever the wizard's state
        /// changes.
        /// </summary>
        public bool CanFinishCommandBeExecuted
        {
            get { return _canFinishCommandBeExecuted; }
            protected set
            {
                if (_canFinishCommandBeExecuted != value)
                {
                    _canFinishCommandBeExecuted = value;
                    OnPropertyChanged("CanFinishCommandBeExecuted");
                    RefreshCommands();
                }
            }
        }

        /// <summary>
        /// The work done on Finish, on a worker thread; none by default.
        /// </summary>
        public virtual Action DoOnFinalize
        {
            get { return null; }
        }

        public ICommand NextCommand
        {
            get { return _nextCommand ?? (_nextCommand = new BaseCommand(parameter => MoveToNextPage(), parameter => CanMoveNext())); }
        }

        public ICommand BackCommand
        {
            get { return _backCommand ?? (_backCommand = new BaseCommand(parameter => MoveToPrevPage(), parameter => CanMoveBack())); }
        }

        public ICommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new BaseCommand(parameter => DoCancel(), parameter => !IsBusy && (CurrentStep == null || CurrentStep.CanCancel))); }
        }

        public ICommand FinishCommand
        {
            get { return _finishCommand ?? (_finishCommand = new BaseCommand(Finish, parameter => CanFinishCommandBeExecuted)); }
        }

        public ICommand CancelProgressCommand
        {
            get { return _cancelProgressCommand ?? (_cancelProgressCommand = new BaseCommand(parameter => _cancelProgressAction(), parameter => _cancelProgressAction != null)); }
        }

        /// <summary>
        /// Whether the wizard can finish now: the current step is valid and no work runs.
        /// </summary>
        protected virtual bool CanFinalizeWizard
        {
            get { return CurrentStep != null && CurrentStep.IsValid && !IsBusy; }
        }

        /// <summary>
        /// The steps in page order; called once.
        /// </summary>
        protected abstract IEnumerable<IWizardStepViewModel> CreateSteps();

        protected void SetIsBusyValue(bool isBusy)
        {
            _isBusy = isBusy;
            OnPropertyChanged("IsBusy");
            UpdateWizardParams();
        }

        protected void SetProgressMessage(string message)
        {
            _progressMessage = message;
            OnPropertyChanged("ProgressMessage");
        }

        protected void SetIsVisibleCancelAtProgress(bool isVisible)
        {
            _isVisibleCancelAtProgress = isVisible;
            OnPropertyChanged("IsVisibleCancelAtProgress");
        }

        /// <summary>
        /// What the Cancel button of the busy state does.
        /// </summary>
        protected void SetCancelProgressAction(Action cancelAction)
        {
            _cancelProgressAction = cancelAction;
            RefreshCommands();
        }

        /// <summary>
        /// Moves to the next step when the current one is valid and is not the last.
        /// </summary>
        protected virtual void MoveToNextPage()
        {
            if (!CurrentStep.IsValid)
            {
                return;
            }

            int index = Steps.IndexOf(CurrentStep);
            if (index + 1 < Steps.Count)
            {
                CurrentStep = Steps[index + 1];
            }
        }

        /// <summary>
        /// Goes back to the nearest earlier step that does not ask to be passed over.
        /// </summary>
        protected virtual void MoveToPrevPage()
        {
            int index = Steps.IndexOf(CurrentStep) - 1;
            while (index >= 0 && Steps[index].SkipOnBack != null && Steps[index].SkipOnBack())
            {
                index--;
            }

            if (index >= 0)
            {
                CurrentStep = Steps[index];
            }
        }

        protected virtual void DoCancel()
        {
            OnRequestClose();
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void EnsureSteps()
        {
            if (_steps != null)
            {
                return;
            }

            _steps = new ReadOnlyCollection<IWizardStepViewModel>(CreateSteps().ToList());
            foreach (var step in _steps)
            {
                // Only the current step moves the wizard.
                step.NextStepRequested += (sender, e) =>
                {
                    if (sender == _currentStep)
                    {
                        MoveToNextPage();
                    }
                };
                step.PrevStepRequested += (sender, e) =>
                {
                    if (sender == _currentStep)
                    {
                        MoveToPrevPage();
                    }
                };
                step.WizardParamsChanged += (sender, e) => UpdateWizardParams();
                step.PropertyChanged += (sender, e) => UpdateWizardParams();
            }

            _currentStep = _steps.FirstOrDefault();
        }

        private bool CanMoveNext()
        {
            return !IsBusy && CurrentStep != null && CurrentStep.IsValid && Steps.IndexOf(CurrentStep) + 1 < Steps.Count;
        }

        private bool CanMoveBack()
        {
            return !IsBusy && CurrentStep != null && CurrentStep.CanGoBack && Steps.IndexOf(CurrentStep) > 0;
        }

        private void UpdateWizardParams()
        {
            CanFinishCommandBeExecuted = CanFinalizeWizard;
            RefreshCommands();
        }

        /// <summary>
        /// Has the buttons ask their commands again, on the UI thread.
        /// </summary>
        private static void RefreshCommands()
        {
            var dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(CommandManager.InvalidateRequerySuggested));
                return;
            }

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Runs the work of DoOnFinalize on a worker thread, then closes the wizard (before the
        /// work when closeBeforeFinalize was given).
        /// </summary>
        private async void Finish(object parameter)
        {
            Action finalize = DoOnFinalize;
            if (_closeBeforeFinalize)
            {
                OnRequestClose();
            }

            if (finalize != null)
            {
                await Task.Run(finalize);
            }

            if (!_closeBeforeFinalize)
            {
                OnRequestClose();
            }
        }

        private void OnRequestClose()
        {
            EventHandler handler = RequestClose;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
