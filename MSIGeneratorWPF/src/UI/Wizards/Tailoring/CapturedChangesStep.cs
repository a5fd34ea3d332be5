/*
 * Shows the property, feature and directory changes captured by the emulation step and lets the
 * user add or remove entries before moving on. All three lists live in the shared
 * TailoringWizardContext. Activate must run before the view binds, because it wraps each list in
 * its default WPF CollectionView; until then Properties, Features and Directories are null. Remove
 * commands log the selected entries and pass the view, the backing list and the selection to the
 * context's RemoveSelectedItem. Add commands open a modal dialog whose view model writes into the
 * same context list and moves the view's current item to the new entry.
 */
using BusinessLayer.Common.Messaging;
using BusinessLayer.Tailoring;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using MSIGeneratorWPF.UI.Wizards.TailoringViews;
using PACE.Common.Logging;
using PACE.Common.MessageBox;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    class CapturedChangesStep : GeneratorWizardStepViewModelBase, IActivateable
    {
        /// <summary>
        /// Shared with the other tailoring steps; the emulation step fills its Properties, Features
        /// and Directories lists before this step reads them.
        /// </summary>
        private readonly TailoringWizardContext _context;
        /// <summary>
        /// Multi-selection supplied by the view through the SelectedProperties setter; it stays
        /// null until the first selection, which keeps the remove command disabled.
        /// </summary>
        private IList _selectedProperties;
        private CollectionView _propertiesCollectionView;
        /// <summary>
        /// Created on first read and then cached, so every binding gets the same command instance.
        /// </summary>
        private BaseCommand _removePropertyCommand;
        private IList _selectedFeatures;
        private CollectionView _featuresCollectionView;
        private BaseCommand _removeFeatureCommand;
        private IList _selectedDirectories;
        private CollectionView _directoriesCollectionView;
        private BaseCommand _removeDirectoryCommand;

        public CapturedChangesStep(TailoringWizardContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            _context = context;
        }

        public override bool IsNextStepBlocked
        {
            get
            {
                // Any single non-empty list unblocks the step, e.g. 0 properties, 0 features and 2
                // directories returns false without a message. The message box appears every time
                // this getter is read while all three lists are empty.
                if (Context.Properties.Count > 0 || Context.Features.Count > 0 || Context.Directories.Count > 0)
                    return false;

                PaceMessageBox.Show(Messages.GetText("INFORMATION"), Messages.GetText("TailoringEmptyMstMessage"), PaceMessageBoxImage.Information);
                return true;
            }
        }

        public void Activate()
        {
            // GetDefaultView returns the one view shared by every binding on the same collection,
            // so the current item set here is what the list controls show.
            _propertiesCollectionView = (CollectionView)CollectionViewSource.GetDefaultView(_context.Properties);
            _propertiesCollectionView.MoveCurrentToFirst();
            // The getter returns the field that was just replaced, so bindings must be told to
            // re-read it.
            OnPropertyChanged(() => Properties);

            _featuresCollectionView = (CollectionView)CollectionViewSource.GetDefaultView(_context.Features);
            _featuresCollectionView.MoveCurrentToFirst();
            OnPropertyChanged(() => Features);

            _directoriesCollectionView = (CollectionView)CollectionViewSource.GetDefaultView(_context.Directories);
            _directoriesCollectionView.MoveCurrentToFirst();
            OnPropertyChanged(() => Directories);
        }

        public TailoringWizardContext Context
        {
            get { return _context; }
        }

        public override string DisplayName
        {
            get { return Messages.GetText("TailoringWizardCapturedChangesStepTitle"); }
        }

        public override string StepHeader
        {
            get { return Messages.GetText("TailoringWizardCapturedChangesStepHeader"); }
        }

        #region Properties changing

        public IList SelectedProperties
        {
            get { return _selectedProperties; }
            set
            {
                _selectedProperties = value;
                OnPropertyChanged(() => SelectedProperties);
            }
        }

        public CollectionView Properties
        {
            get { return _propertiesCollectionView; }
        }

        public ICommand RemovePropertyCommand
        {
            get
            {
                // CanRemoveProperty is passed as the can-execute check, so the command is only
                // enabled while something is selected.
                return _removePropertyCommand ?? (_removePropertyCommand = new
                BaseCommand(parameter => RemoveProperty(parameter), CanRemoveProperty));
            }
        }

        private void RemoveProperty(object parameter)
        {
            // Each selected item's name and new value are logged before the context removes the
            // selection from both the view and the backing list.
            foreach (PropertyItem prop in SelectedProperties)
            {
                Logger.Log(LogLevel.Info, string.Format("[UserAction] Removing property {0} {1}", prop.Name, prop.NewValue));
            }
            _context.RemoveSelectedItem<PropertyItem>(Properties, _context.Properties, SelectedProperties);
        }

        private bool CanRemoveProperty(object arg)
        {
            // Null is checked first because SelectedProperties is unset until the view assigns a
            // selection.
            return SelectedProperties != null && SelectedProperties.Count > 0;
        }

        public ICommand AddProperty
        {
            // Returns a new command on every read, with no can-execute check, so adding is always
            // enabled.
            get { return new BaseCommand(AddPropertyItem); }
        }

        private void AddPropertyItem(object item)
        {
            // The dialog is owned by the currently active window, or by none if no window is
            // active. The callback moves the view's current item to the entry the dialog adds.
            Window newPropertyDialog = new AddNewPropertyWindow()
            {
                DataContext = new AddNewPropertyViewModel(_context.Properties, newItem => _propertiesCollectionView.MoveCurrentTo(newItem)),
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)
            };
            // ShowDialog blocks until the dialog closes; any additions go straight into the
            // context list through the dialog's view model.
            newPropertyDialog.ShowDialog();
        }

        #endregion Properties changing

        #region Features changing

        public IList SelectedFeatures
        {
            get { return _selectedFeatures; }
            set
            {
                _selectedFeatures = value;
                OnPropertyChanged(() => SelectedFeatures);
            }
        }

        public CollectionView Features
        {
            get { return _featuresCollectionView; }
        }

        public ICommand RemoveFeatureCommand
        {
            get
            {
                return _removeFeatureCommand ?? (_removeFeatureCommand = new
                BaseCommand(parameter => RemoveFeature(parameter), CanRemoveFeature));
            }
        }

        private void RemoveFeature(object parameter)
        {
            foreach (PropertyItem prop in SelectedFeatures)
            {
                Logger.Log(LogLevel.Info, string.Format("[UserAction] Removing feature {0} {1}", prop.Name, prop.NewValue));
            }
            // The context removes the selected features from both the Features view and the
            // backing list.
            _context.RemoveSelectedItem<FeatureItem>(Features, _context.Features, SelectedFeatures);
        }

        private bool CanRemoveFeature(object arg)
        {
            return SelectedFeatures != null && SelectedFeatures.Count > 0;
        }

        public ICommand AddFeature
        {
            get { return new BaseCommand(AddFeatureItem); }
        }

        private void AddFeatureItem(object item)
        {
            Window newFeatureDialog = new AddNewFeatureWindow()
            {
                DataContext = new AddNewFeatureViewModel(_context.AllFeatures, _context.Features, Messages.GetText("TailoringDialogAddNewFeatureTitle"),
                    newItem => _featuresCollectionView.MoveCurrentTo(newItem)),
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)
            };
            newFeatureDialog.ShowDialog();
        }

        #endregion Features changing

        #region Directories changing

        public IList SelectedDirectories
        {
            get { return _selectedDirectories; }
            set
            {
                _selectedDirectories = value;
                OnPropertyChanged(() => SelectedDirectories);
            }
        }

        public CollectionView Directories
        {
            get { return _directoriesCollectionView; }
        }

        public ICommand RemoveDirectoryCommand
        {
            get
            {
                return _removeDirectoryCommand ?? (_removeDirectoryCommand = new
                BaseCommand(parameter => RemoveDirectory(parameter), CanRemoveDirectory));
            }
        }

        private void RemoveDirectory(object parameter)
        {
            foreach (PropertyItem prop in SelectedDirectories)
            {
                Logger.Log(LogLevel.Info, string.Format("[UserAction] Removing directory {0} {1}", prop.Name, prop.NewValue));
            }
            // Same removal path as properties, applied to the Directories view and list.
            _context.RemoveSelectedItem<PropertyItem>(Directories, _context.Directories, SelectedDirectories);
        }

        private bool CanRemoveDirectory(object arg)
        {
            return SelectedDirectories != null && SelectedDirectories.Count > 0;
        }

        public ICommand AddDirectory
        {
            get { return new BaseCommand(AddDirectoryItem); }
        }

        private void AddDirectoryItem(object item)
        {
            // Same pattern as the property dialog: owned by the active window, and the new entry
            // becomes the view's current item.
            Window newDirectoryDialog = new AddNewDirectoryWindow()
            {
                DataContext = new AddNewDirectoryViewModel(_context.Directories,
                    newItem => _directoriesCollectionView.MoveCurrentTo(newItem)),
                Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)
            };
            newDirectoryDialog.ShowDialog();
        }

        #endregion Directories changing

    }
}
