/*
 * Supplies wizard steps with default titles, captions and validity, and raises the requests and
 * notifications that the wizard subscribes to. A derived step overrides the virtual getters,
 * changes CanGoBack, CanCancel and SkipOnBack through their protected setters, and calls
 * WantsNextStep, WantsPrevStep or OnUpdateWizardParams. Each of these calls raises its event with
 * this step as sender and empty arguments. CanGoBack and CanCancel notify on every set, even when
 * the value does not change.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Tordadex.MsiEditor.Wpf.ViewModels.Core
{
    /// <summary>
    /// Base of the wizard steps: change notification, the back and cancel switches and the
    /// requests to the wizard. A step is valid and may go back and cancel unless it says otherwise.
    /// </summary>
    public abstract class WizardStepViewModelBase : IWizardStepViewModel
    {
        private bool _canGoBack = true;
        private bool _canCancel = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler NextStepRequested;

        public event EventHandler PrevStepRequested;

        public event EventHandler WizardParamsChanged;

        public virtual string DisplayName
        {
            get { return string.Empty; }
        }

        public virtual string StepHeader
        {
            get { return string.Empty; }
        }

        public virtual bool IsValid
        {
            get { return true; }
        }

        public bool CanGoBack
        {
            get { return _canGoBack; }
            protected set
            {
                _canGoBack = value;
                OnPropertyChanged("CanGoBack");
            }
        }

        public bool CanCancel
        {
            get { return _canCancel; }
            protected set
            {
                _canCancel = value;
                OnPropertyChanged("CanCancel");
            }
        }

        /// <summary>
        /// Null means the step is never passed over; setting it raises no PropertyChanged.
        /// </summary>
        public Func<bool> SkipOnBack { get; protected set; }

        public virtual string CancelBtnContent
        {
            get { return string.Empty; }
        }

        public virtual string BackBtnContent
        {
            get { return string.Empty; }
        }

        public virtual string NextBtnContent
        {
            get { return string.Empty; }
        }

        public virtual string FinishBtnContent
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// The wizard acts on this only when the sender is its current step, so a call from a step
        /// that is not shown does nothing.
        /// </summary>
        protected void WantsNextStep()
        {
            Raise(NextStepRequested);
        }

        protected void WantsPrevStep()
        {
            Raise(PrevStepRequested);
        }

        protected void OnUpdateWizardParams()
        {
            Raise(WizardParamsChanged);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local keeps a subscriber that leaves between the null check
            // and the call from causing a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Notifies the property the expression reads, e.g. () => IsValid.
        /// </summary>
        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            // The lambda body must be a plain member access; something like () => IsValid &&
            // CanGoBack throws InvalidCastException here.
            OnPropertyChanged(((MemberExpression)property.Body).Member.Name);
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
