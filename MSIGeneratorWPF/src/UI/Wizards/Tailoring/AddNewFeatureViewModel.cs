/*
 * Lets the user pick one of the package's features and a new state for it, and puts a row for that
 * change into the list of captured feature changes. SelectedFeature comes from AllFeatures and
 * SelectedValue from FeatureValues, and AddCommand is enabled as soon as a feature is chosen. Add
 * builds a new Modified row that keeps the chosen feature's name, old value and attributes. It
 * replaces a row of the same name in the target list, calls the optional callback, and closes the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using PACE.Common.Logging;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    /// <summary>
    /// The dialog that gives one of the package's features a new state in the captured changes.
    /// A row of the same feature already in the list is replaced.
    /// </summary>
    internal class AddNewFeatureViewModel : BasicWrapper
    {
        private readonly ObservableCollection<FeatureItem> _features;
        private readonly Action<FeatureItem> _onAdded;
        private FeatureItem _selectedFeature;
        /// <summary>
        /// Holds the enum's default value until a state is chosen, so Add run without a choice uses
        /// that default.
        /// </summary>
        private FeatureItemValue _selectedValue;
        private ICommand _addCommand;

        public AddNewFeatureViewModel(ObservableCollection<FeatureItem> allFeatures, ObservableCollection<FeatureItem> features, string title, Action<FeatureItem> onAdded)
        {
            // Only the two lists are checked; a null onAdded just skips the callback.
            if (allFeatures == null)
                throw new ArgumentNullException("allFeatures");
            if (features == null)
                throw new ArgumentNullException("features");

            AllFeatures = allFeatures;
            _features = features;
            Title = title;
            _onAdded = onAdded;
        }

        public string Title { get; private set; }

        /// <summary>
        /// Every feature of the package, with the state the package gives it.
        /// </summary>
        public ObservableCollection<FeatureItem> AllFeatures { get; private set; }

        public IEnumerable<FeatureItemValue> FeatureValues
        {
            // Recomputed on each read, listing every defined value of FeatureItemValue.
            get { return Enum.GetValues(typeof(FeatureItemValue)).Cast<FeatureItemValue>(); }
        }

        public FeatureItem SelectedFeature
        {
            get { return _selectedFeature; }
            set
            {
                _selectedFeature = value;
                OnPropertyChanged("SelectedFeature");
            }
        }

        public FeatureItemValue SelectedValue
        {
            get { return _selectedValue; }
            set
            {
                _selectedValue = value;
                OnPropertyChanged("SelectedValue");
            }
        }

        /// <summary>
        /// Adds the feature with the chosen state and closes the dialog given as the command
        /// parameter.
        /// </summary>
        public ICommand AddCommand
        {
            // CanExecute checks only the feature, so choosing a state is not required.
            get { return _addCommand ?? (_addCommand = new BaseCommand(Add, parameter => SelectedFeature != null)); }
        }

        private void Add(object parameter)
        {
            Logger.Log(LogLevel.Info, string.Format("[UserAction] Adding feature {0} {1}", SelectedFeature.Name, SelectedValue));
            // A new row is built instead of reusing the selected entry, so the entry in
            // AllFeatures is not itself changed.
            var newItem = new FeatureItem
            {
                Name = SelectedFeature.Name,
                OldValue = SelectedFeature.OldValue,
                NewValue = SelectedValue,
                CapturedState = ItemCapturedState.Modified,
                Attributes = SelectedFeature.Attributes
            };
            // Names are compared with case-sensitive ordinal equality, and only the first matching
            // row is removed. For example, adding "Docs" again drops the old "Docs" row and
            // appends the new one at the end.
            var existing = _features.FirstOrDefault(item => item.Name == newItem.Name);
            if (existing != null)
            {
                _features.Remove(existing);
            }
            _features.Add(newItem);
            if (_onAdded != null)
            {
                _onAdded(newItem);
            }

            // A parameter that is not a Window leaves the dialog open. Setting DialogResult closes
            // a window shown with ShowDialog, but throws for a window that is not modal.
            var window = parameter as Window;
            if (window != null)
            {
                window.DialogResult = true;
            }
        }
    }
}
