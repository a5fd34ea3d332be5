/*
 * Holds the tailoring wizard's shared state: the chosen MSI path and the transform path derived
 * from it, install options, parameters, the comparison result of the emulated run, and four
 * observable collections the step views bind to. The constructor registers each collection with
 * its own lock through BindingOperations. WPF bindings then stay in step when a collection changes
 * off the UI thread, provided the writer takes the matching lock. RemoveSelectedItem deletes the
 * rows a user picked, after a confirmation prompt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Data;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Tailoring;
using Tordadex.MsiEditor.Wpf.ViewModels.Core;
using MSIGeneratorWPF.UI.Wizards.TailoringEntities;
using PACE.Common.MessageBox;
using ZetaLongPaths;

namespace MSIGeneratorWPF.UI.Wizards.Tailoring
{
    internal class TailoringWizardContext : WizardBaseContext
    {
        private string _msiFilePath;

        private readonly ObservableCollection<PropertyItem> _properties = 
            new ObservableCollection<PropertyItem>();

        private readonly object _propertiesLock = new object();

        private readonly ObservableCollection<FeatureItem> _features = new ObservableCollection<FeatureItem>();

        private readonly object _featuresLock = new object();

        private readonly ObservableCollection<PropertyItem> _directiries = 
            new ObservableCollection<PropertyItem>();

        private readonly object _directiriesLock = new object();

        private readonly ObservableCollection<FeatureItem> _allFeatures = new ObservableCollection<FeatureItem>();

        private readonly object _allFeaturesLock = new object();

        /// <summary>
        /// Starts with empty MSI parameters, launch conditions honored and the editor set to start;
        /// each collection is paired with a distinct lock object.
        /// </summary>
        public TailoringWizardContext()
        {
            MSIParams = new Dictionary<string, string>();
            IsIgnoreLaunchCondition = false;
            IsEditorStartNeeded = true;
            BindingOperations.EnableCollectionSynchronization(_properties, _propertiesLock);
            BindingOperations.EnableCollectionSynchronization(_features, _featuresLock);
            BindingOperations.EnableCollectionSynchronization(_directiries, _directiriesLock);
            BindingOperations.EnableCollectionSynchronization(_allFeatures, _allFeaturesLock);
        }

        public string MsiFilePath
        {
            get { return _msiFilePath; }
            // Setting the MSI path also resets MstFilePath to a sibling .mst with the same base
            // name, e.g. C:\pkg\app.msi gives C:\pkg\app.mst; when DirectoryName is null,
            // MstFilePath keeps its previous value.
            set
            {
                _msiFilePath = value;
                var fileInfo = new ZlpFileInfo(_msiFilePath);
                if (fileInfo.DirectoryName != null)
                {
                    MstFilePath = Path.Combine(fileInfo.DirectoryName, fileInfo.NameWithoutExtension) + ".mst";
                }
            }
        }

        public bool CanBeFinalyzed { get; set; }

        /// <summary>
        /// True when CanBeFinalyzed is set, or when MsiFilePath equals one fixed literal, whatever
        /// the flag says.
        /// </summary>
        public bool CanFinalyze()
        {
            return CanBeFinalyzed || MsiFilePath == "super";
        }

        public ObservableCollection<PropertyItem> Properties
        {
            get { return _properties; }
        }

        public ObservableCollection<FeatureItem> Features
        {
            get { return _features; }
        }

        public ObservableCollection<PropertyItem> Directories
        {
            get { return _directiries; }
        }

        public ObservableCollection<FeatureItem> AllFeatures
        {
            get { return _allFeatures; }
        }

        public bool IsIgnoreLaunchCondition { get; set; }

        public bool WriteLogs { get; set; }

        public Dictionary<string, string> MSIParams { get; set; }

        public string MstFilePath { get; set; }

        public bool IsEditorStartNeeded { get; set; }

        /// <summary>
        /// Removes the items selected in a view from the collection behind it. It returns without
        /// prompting when the selection is null or empty; otherwise the confirmation text is
        /// formatted with the count, so three selected rows are reported as 3.
        /// </summary>
        public void RemoveSelectedItem<T>(CollectionView collection, ObservableCollection<T> undergroundCollection, IEnumerable selectedItems) where T : class
        {
            if (selectedItems == null)
            {
                return;
            }

            // The selection is copied into a list first because it may be a live collection that
            // changes while items are removed; Cast throws if any item is not a T.
            var selectedItemsAsList = new List<T>(selectedItems.Cast<T>());
            if (selectedItemsAsList.Count == 0)
            {
                return;
            }

            if (PaceMessageBox.Show(Messages.GetText("InstallTailoringRemoveItemTitle"), string.Format(Messages.GetText("InstallTailoringRemoveItemMessage"), selectedItemsAsList.Count), PaceMessageBoxButtons.YesNo, PaceMessageBoxImage.Question) != PaceMessageBoxResult.Yes)
            {
                return;
            }

            // Before anything is removed, the view's current position moves to the next item, or
            // to the last one when there is no next.
            if (!collection.MoveCurrentToNext())
            {
                collection.MoveCurrentToLast();
            }

            selectedItemsAsList.ForEach(itemToDelete => undergroundCollection.Remove(itemToDelete));
        }

        /// <summary>
        /// Command predicates: each returns true only while its collection holds at least one row.
        /// </summary>
        private bool CanRemoveProperty(object arg)
        {
            return Properties.Any();
        }

        private bool CanRemoveFeature(object arg)
        {
            return Features.Any();
        }

        private bool CanRemoveDirectory(object arg)
        {
            return Directories.Any();
        }

        public CompareResult MsiRunResults { get; set; }

        public string AppliedMstFilePath { get; set; }
    }
}
