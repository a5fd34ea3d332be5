/*
 * Step that marks the tailoring context as ready to finish and lets the user choose where the
 * transform file is saved and whether the editor starts afterwards. IsEditorStartNeeded and
 * MstPath read and write straight through to the shared TailoringWizardContext and raise change
 * notifications, so the context always holds the current choices.
 */
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using Microsoft.Win32;
using PACE.Common.Logging;
using System;
using System.Windows.Input;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    internal class MstCreationStep : GeneratorWizardStepViewModelBase, IActivateable
    {
        private readonly TailoringWizardContext _context;
        private ICommand selectMstCommand;
        public MstCreationStep(TailoringWizardContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            _context = context;
        }
        public override string DisplayName
        {
            get { return BusinessLayer.Common.Messaging.Messages.GetText("Tailor_Step4Name"); }
        }

        public override string StepHeader
        {
            get { return BusinessLayer.Common.Messaging.Messages.GetText("Tailor_Step4Header"); }
        }

        public void Activate()
        {
            // The flag is set before OnUpdateWizardParams so that the update already sees the
            // context as finishable.
            _context.CanBeFinalyzed = true;
            base.OnUpdateWizardParams();
            this.OnPropertyChanged("Activate");
        }

        public ICommand SelectMstCommand => selectMstCommand ??
                                            (selectMstCommand =
                                                new BaseCommand(SelectMstExecute));

        public bool IsEditorStartNeeded
        {
            get { return _context.IsEditorStartNeeded; }
            set
            {
                _context.IsEditorStartNeeded = value;
                OnPropertyChanged(() => IsEditorStartNeeded);
            }
        }

        public string MstPath
        {
            get { return _context.MstFilePath; }
            set
            {
                // The new and old paths are logged before the context value is overwritten.
                Logger.Log(LogLevel.Info, string.Format("[UserAction] Setting MstPath property {0}  old:{1}", value, _context?.MstFilePath));
                _context.MstFilePath = value;
                OnPropertyChanged(() => MstPath);
            }
        }

        private void SelectMstExecute(object args)
        {
            // CheckFileExists is false so a new file name can be typed, CheckPathExists requires
            // an existing folder, and DereferenceLinks set to false keeps a shortcut's own path
            // instead of its target.
            SaveFileDialog mstSelectionDialog = new SaveFileDialog()
            {
                Title = BusinessLayer.Common.Messaging.Messages.GetText("TailoringSaveAsWindowText"),
                DereferenceLinks = false,
                CheckPathExists = true,
                CheckFileExists = false,
                Filter = "Windows Installer Transform (*.mst)|*.mst",
                ValidateNames = true
            };
            // The dialog result is ignored; a cancelled dialog leaves FileNames empty, and the
            // check below then keeps the current path.
            mstSelectionDialog.ShowDialog();

            if (mstSelectionDialog.FileNames == null || mstSelectionDialog.FileNames.Length == 0)
                return;

            MstPath = mstSelectionDialog.FileNames[0];
        }
    }
}
