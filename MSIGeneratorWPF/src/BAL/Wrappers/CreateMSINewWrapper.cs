/*
 * Holds the view-model state for the package-creation screen: tree and list collections of
 * local-drive and registry items, filtered collection views over them, and filter checkbox
 * settings kept separately for the File and Registry tabs. The six IsCheck…Incl/Excl properties
 * read and write the TabSettings entry for CurrentTab. When one changes, it calls SetVisibility
 * with an include-or-exclude flag and the tab's file and registry flags. If ListViewIsChecked, it
 * copies the value onto the matching state filter in Headers or HeadersRegistry, then raises
 * PropertyChanged. The constructor loads the license state and creates two reset events that start
 * signaled. WindowTitle builds a localized mode name with the diff file name appended.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Linq;
using System.Threading;
using System.Windows.Data;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.InputHandling;
using BusinessLayer.LicenseHandling;
using BusinessLayer.MsiAdmin;
using BusinessLayer.ProcessMonitor;
using BusinessLayer.ProcessMonitor.ActionHandling;
using BusinessLayer.TreeProcessing.ImportExport;
using ZetaLongPaths;
using System.Security;
using BusinessLayer.Common.Analytics;
using BusinessLayer.Common.System;
using BusinessLayer.DiffModel;
using BusinessLayer.Exceptions;
using MSILayer;
using MSILayer.Applications;
using MSILayer.Applications.Environment;
using MSILayer.Applications.Interface;
using MSILayer.PackageGeneratorProject;
using MSIGeneratorWPF.BAL.Factories;
using System.Windows.Threading;
using Logger;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public partial class CreateMSINewWrapper : BasicWrapper
    {
        #region Parameters

        /// <summary>
        /// Diff model for the current package, declared alongside the screen's tree and list state.
        /// </summary>
        private BusinessLayer.DiffModel.DiffFile diffModel;
        private bool inclTreeViewIsFocused;
        private bool exclTreeViewIsFocused;
        private bool treeListIsFocused;
        private TreeViewItemShortNew selectedItem;
        private TreeViewItemShortNew selectedBranch;
        /// <summary>
        /// The four item collections start out empty rather than null, so bindings have a list to
        /// show before any setter replaces them.
        /// </summary>
        private DispatchedObservableCollection<TreeViewItemShortNew> tvItemsRegistry = new DispatchedObservableCollection<TreeViewItemShortNew>();
        private DispatchedObservableCollection<TreeViewItemShortNew> tvItemsLocalDrives = new DispatchedObservableCollection<TreeViewItemShortNew>();
        private DispatchedObservableCollection<TreeViewItemShortNew> lvItemsLocalDrives = new DispatchedObservableCollection<TreeViewItemShortNew>();
        private DispatchedObservableCollection<TreeViewItemShortNew> lvItemsRegistry = new DispatchedObservableCollection<TreeViewItemShortNew>();
        /// <summary>
        /// Backing field for CreatePackageIsRunning; that setter also cancels TokenSource when this
        /// turns false.
        /// </summary>
        private bool createPackageIsRunning;
        private bool showLookup;
        private bool isLookupReadyToShow;
        private bool isRegistered;

        /// <summary>
        /// The sort starts with no property name and, as the default enum value,
        /// ListSortDirection.Ascending.
        /// </summary>
        private string sortProperty = string.Empty;
        private ListSortDirection sortOrder;

        // use to determine which tab is acitve (File or File+Registry) -> add enum item to add more
        public enum CreateMsiTabs
        {
            File,
            Registry
        };

        /// <summary>
        /// Store the current and last selected tab (if selected tab is unknown)
        /// </summary>
        private CreateMsiTabs currentTab = CreateMsiTabs.File;
        private string lastTabItemHeader;

        /// <summary>
        /// One TabSettings per CreateMsiTabs member. Every IsCheck… property indexes this by
        /// CurrentTab. A new enum member needs its own entry here, or those getters and setters
        /// throw KeyNotFoundException. Each tab keeps its own checkbox states, so switching tabs
        /// shows that tab's choices.
        /// </summary>
        private readonly Dictionary<CreateMsiTabs, TabSettings> fileRegTabsSettings = new Dictionary<CreateMsiTabs, TabSettings>
        {
            {CreateMsiTabs.File,     new TabSettings()},
            {CreateMsiTabs.Registry, new TabSettings()}
        };

        // List view filters
        private ICollectionView lvInclFileView;
        /// <summary>
        /// Views over the include and exclude lists for files, and below for registry; each is
        /// exposed through a property that raises PropertyChanged on every assignment.
        /// </summary>
        private ICollectionView lvExclFileView;

        private ICollectionView lvInclRegistryView;
        private ICollectionView lvExclRegistryView;

        /// <summary>
        /// Per-State uint values for registry values on the include and exclude sides, with the
        /// same pairing for files below.
        /// </summary>
        private Dictionary<State, uint> inclRegistryValueInfo;
        private Dictionary<State, uint> exclRegistryValueInfo;

        private Dictionary<State, uint> inclFileInfo;
        private Dictionary<State, uint> exclFileInfo;

        private bool isSaved;
        /// <summary>
        /// These CollectionViewSource properties are plain auto-properties with no change
        /// notification, so a binding evaluated before one is assigned does not refresh on its own.
        /// </summary>
        public System.Windows.Data.CollectionViewSource LvInclFileCVS { get; set; }
        public System.Windows.Data.CollectionViewSource LvExclFileCVS { get; set; }

        public System.Windows.Data.CollectionViewSource LvInclRegistryCVS { get; set; }
        public System.Windows.Data.CollectionViewSource LvExclRegistryCVS { get; set; }

        /// <summary>
        /// The IsCheck… setters look up Headers[HeaderType.State] or
        /// HeadersRegistry[HeaderType.State] whenever ListViewIsChecked is true. Without a State
        /// entry that lookup throws.
        /// </summary>
        public Dictionary<HeaderType, Header> Headers { get; set; }
        public Dictionary<HeaderType, Header> HeadersRegistry { get; set; }

        public bool IsAlwaysExcludeButtonPressed { get; set; }
        /// <summary>
        /// When true, WindowTitle appends " [Read-only]" after the diff file name.
        /// </summary>
        private bool mgpIsReadOnly;
        /// <summary>
        /// WindowTitle returns an empty string while this is still null.
        /// </summary>
        public MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs.ApplicationTabWrapper ApplicationWrapper { get; private set; }

        public MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs.ContextMenuWrapper ContextMenuWrapper { get; private set; }

        private DispatchedObservableCollection<ZlpFileInfo> recentProjects = new DispatchedObservableCollection<ZlpFileInfo>();

        private int mainTabControlSelectedIndex;

        private string previousDiffFileLocation;

        /// <summary>
        /// IsRegistered is set through its property, so the change raises PropertyChanged like any
        /// later update.
        /// </summary>
        public CreateMSINewWrapper()
        {
            IsRegistered = Configurations.CurrentConfiguration.IsLicensed;
            // Both events are created in the set state, so a Wait on them returns at once until
            // something calls Reset.
            CheckForMsmResetEventNewDesign = new ManualResetEventSlim(true);
            CheckForLicenseResetEventNewDesign = new ManualResetEventSlim(true);
        }

        private string progressTime;
        /// <summary>
        /// Raises a change only when the new string differs by value; assigning the same text again
        /// is a no-op.
        /// </summary>
        public string ProgressTime
        {
            get
            {
                return progressTime;
            }
            set
            {
                if (progressTime != value)
                {
                    progressTime = value;
                    OnPropertyChanged("ProgressTime");
                }
            }
        }

        /// <summary>
        /// Unlike the neighbouring properties, this raises PropertyChanged on every assignment,
        /// even when the index is unchanged.
        /// </summary>
        public int MainTabControlSelectedIndex
        {
            get
            {
                return mainTabControlSelectedIndex;
            }
            set
            {
                mainTabControlSelectedIndex = value;
                OnPropertyChanged("MainTabControlSelectedIndex");
            }
        }

        public bool ShowLookup
        {
            get { return showLookup; }
            set
            {
                if (value != showLookup)
                {
                    showLookup = value;
                    OnPropertyChanged("ShowLookup");
                }
            }
        }

        public bool IsLookupReadyToShow
        {
            get { return isLookupReadyToShow; }
            set
            {
                if (value != isLookupReadyToShow)
                {
                    isLookupReadyToShow = value;
                    OnPropertyChanged("IsLookupReadyToShow");
                }
            }
        }

        /// <summary>
        /// Only the true-to-false change touches the token. For example, going from true to false
        /// with TokenSource set calls Cancel. Going from false to true does nothing beyond
        /// notifying, and setting the same value again is ignored.
        /// </summary>
        public bool CreatePackageIsRunning
        {
            get { return createPackageIsRunning; }
            set
            {
                if (value != createPackageIsRunning)
                {
                    createPackageIsRunning = value;
                    if (!createPackageIsRunning && TokenSource != null)
                    {
                        TokenSource.Cancel();
                    }
                    OnPropertyChanged(new PropertyChangedEventArgs("CreatePackageIsRunning"));
                }
            }
        }

        /// <summary>
        /// Read from configuration on each get with no change notification, so bound views see a
        /// new value only when they re-read it.
        /// </summary>
        public bool IsNewVersionAvailable { get { return Configurations.GeneralConfiguration.IsNewVersionAvailable; } }
        /// <summary>
        /// App-V takes precedence over MST, and MSI is the fallback. If both App-V and MST are
        /// checked, the App-V text is used. With DiffFileLocation set to C:\p\proj.mgp, the title
        /// becomes the mode text + " - proj.mgp", plus " [Read-only]" when mgpIsReadOnly is true.
        /// </summary>
        public string WindowTitle
        {
            get
            {
                if (ApplicationWrapper == null)
                {
                    return string.Empty;
                }
                string granularDescription;
                if (ApplicationWrapper.IsAppvChecked)
                {
                    granularDescription = Messages.GetText("createappv_Window_1");
                }
                else if (ApplicationWrapper.IsMstChecked)
                {
                    granularDescription = Messages.GetText("createmst_Window_1");
                }
                else
                {
                    granularDescription = Messages.GetText("createmsi_Window_1");
                }

                // No file suffix is added when no diff file location is configured.
                if (!string.IsNullOrEmpty(Configurations.GeneralConfiguration.DiffFileLocation))
                {
                    // The read-only marker sits inside the try, so if the path yields
                    // ArgumentException, neither the file name nor the marker is appended, and the
                    // bare mode text is returned.
                    try
                    {
                        granularDescription += " - " + ZlpPathHelper.GetFileNameFromFilePath(Configurations.GeneralConfiguration.DiffFileLocation);
                        if (mgpIsReadOnly)
                        {
                            granularDescription += " [Read-only]";
                        }
                    }
                    catch (ArgumentException)
                    {
                        //File PackageGenerator Location does not contains a valid file name
                    }
                }

                return granularDescription;
            }
        }

        /// <summary>
        /// Public, settable reset events; the constructor creates fresh ones in the signaled state.
        /// </summary>
        public ManualResetEventSlim CheckForMsmResetEventNewDesign { get; set; }
        public ManualResetEventSlim CheckForLicenseResetEventNewDesign { get; set; }

        /// <summary>
        /// Exclude-side "Created" filter for the current tab. The equality check returns early, so
        /// an unchanged value skips SetVisibility and the header sync.
        /// </summary>
        public bool IsCheckCreatedExcl
        {
            get { return fileRegTabsSettings[CurrentTab].IsCheckCreatedExcl; }
            set
            {
                if (fileRegTabsSettings[CurrentTab].IsCheckCreatedExcl == value)
                {
                    return;
                }
                fileRegTabsSettings[CurrentTab].IsCheckCreatedExcl = value;
                switch (CurrentTab)
                {
                    case CreateMsiTabs.File:
                        // For the File tab the flags are (true, false). The Registry case negates
                        // them to (false, true), matching the literal pairs used in the other
                        // setters.
                        const bool filevisibility = true;
                        const bool registryvisibility = false;
                        // The first argument is false for every exclude-side property and true for
                        // every include-side one.
                        SetVisibility(new bool?(false), filevisibility, registryvisibility);
                        if (ListViewIsChecked)
                        {
                            // Exclude setters search FiltersExcl and include setters search
                            // Filters. The match on "Created" is an exact string comparison, and
                            // when no filter has that name nothing is synced.
                            var headerCheckBoxWrapper = Headers[HeaderType.State].FiltersExcl.FirstOrDefault(el => el.Name.Equals("Created"));
                            if (headerCheckBoxWrapper != null)
                            {
                                headerCheckBoxWrapper.IsChecked = value;
                            }
                        }
                        break;
                    case CreateMsiTabs.Registry:
                        // Evaluates to SetVisibility(false, false, true), the registry-side form.
                        SetVisibility(new bool?(false), !filevisibility, !registryvisibility);
                        if (ListViewIsChecked)
                        {
                            // Same sync as the File case, but against the registry list's headers.
                            var headerCheckBoxWrapper = HeadersRegistry[HeaderType.State].FiltersExcl.FirstOrDefault(el => el.Name.Equals("Created"));
                            if (headerCheckBoxWrapper != null)
                            {
                                headerCheckBoxWrapper.IsChecked = value;
                            }
                        }
                        break;
                }

                OnPropertyChanged(new PropertyChangedEventArgs("IsCheckCreatedExcl"));
            }
        }
        /// <summary>
        /// Exclude-side "updated" setting. Note that it syncs the header filter named "Modified",
        /// not "Updated".
        /// </summary>
        public bool IsCheckUpdatedExcl
        {
            get { return fileRegTabsSettings[CurrentTab].IsCheckUpdatedExcl; }
            set
            {
                if (fileRegTabsSettings[CurrentTab].IsCheckUpdatedExcl == value)
                {
                    return;
                }
                fileRegTabsSettings[CurrentTab].IsCheckUpdatedExcl = value;
                switch (CurrentTab)
                {
                    case CreateMsiTabs.File:
                        // Same flag pattern as IsCheckCreatedExcl: exclude side, file visibility
                        // on, registry off.
                        SetVisibility(new bool?(false), true, false);
                        if (ListViewIsChecked)
                        {
                            var headerCheckBoxWrapper = Headers[HeaderType.State].FiltersExcl.FirstOrDefault(el => el.Name.Equals("Modified"));
                            if (headerCheckBoxWrapper != null)
                            {
                                headerCheckBoxWrapper.IsChecked = value;
                            }
                        }
                        break;
                    case CreateMsiTabs.Registry:
                        SetVisibility(new bool?(false), false, true);
                        if (ListViewIsChecked)
                        {
                            // Registry header filter named "Modified" on the exclude side.
                            var headerCheckBoxWrapper = HeadersRegistry[HeaderType.State].FiltersExcl.FirstOrDefault(el => el.Name.Equals("Modified"));
                            if (headerCheckBoxWrapper != null)
                            {
                                headerCheckBoxWrapper.IsChecked = value;
                            }
                        }
                        break;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("IsCheckUpdatedExcl"));
            }
        }

        /// <summary>
        /// Initialised from Configurations.CurrentConfiguration.IsLicensed in the constructor; it
        /// only notifies when the value actually changes.
        /// </summary>
        public bool IsRegistered
        {
            get { return isRegistered; }
            set
            {
                if (isRegistered == value)
                {
                    return;
                }
                isRegistered = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsRegistered"));
            }
        }

        /// <summary>
        /// Exclude-side "Deleted" filter for the current tab, handled the same way as Created and
        /// Updated.
        /// </summary>
        public bool IsCheckDeletedExcl
        {
            get { return fileRegTabsSettings[CurrentTab].IsCheckDeletedExcl; }
            set
            {
                if (fileRegTabsSettings[CurrentTab].IsCheckDeletedExcl == value)
                {
                    return;
                }
                fileRegTabsSettings[CurrentTab].IsCheckDeletedExcl = value;
                switch (CurrentTab)
                {
                    case CreateMsiTabs.File:
                        SetVisibility(new bool?(false), true, false);
                        if (ListViewIsChecked)
                        {
                            // Looks up the exclude-side header filter named exactly "Deleted".
                            var headerCheckBoxWrapper = Headers[HeaderType.State].FiltersExcl.FirstOrDefault(el => el.Name.Equals("Deleted"));
                            if (headerCheckBoxWrapper != null)
                            {
                                headerCheckBoxWrapper.IsChecked = value;
                            }
                        }
                        break;
                    case CreateMsiTabs.Registry:
                        SetVisibility(new bool?(false), false, true);
                        if (ListViewIsChecked)
                        {
                            var headerCheckBoxWrapper = HeadersRegistry[HeaderType.State].FiltersExcl.FirstOrDefault(el => el.Name.Equals("Deleted"));
                            if (headerCheckBoxWrapper != null)
                            {
                                headerCheckBoxWrapper.IsChecked = value;
                            }
                        }
                        break;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("IsCheckDeletedExcl"));
            }
        }

        /// <summary>
        /// Include-side counterpart of IsCheckCreatedExcl. It passes true as the first
        /// SetVisibility argument and syncs Filters instead of FiltersExcl.
        /// </summary>
        public bool IsCheckCreatedIncl
        {
            get { return fileRegTabsSettings[CurrentTab].IsCheckCreatedIncl; }
            set
            {
                if (fileRegTabsSettings[CurrentTab].IsCheckCreatedIncl == value)
                {
                    return;
                }
                fileRegTabsSettings[CurrentTab].IsCheckCreatedIncl = value;
                switch (CurrentTab)
                {
                    case CreateMsiTabs.File:
                        SetVisibility(new bool?(true), true, false);
                        if (ListViewIsChecked)
                        {
                            // Include-side "Created" filter on the file list headers; if none
                            // matches, nothing is synced.
                            var headerCheckBoxWrapper = Headers[HeaderType.State].Filters.FirstOrDefault(el => el.Name.Equals("Created"));
                            if (headerCheckBoxWrapper != null)
                            {
                                headerCheckBoxWrapper.IsChecked = value;
                            }
                        }
                        break;
                    case CreateMsiTabs.Registry:
                        SetVisibility(new bool?(true), false, true);
                        if (ListViewIsChecked)
                        {
                            var headerCheckBoxWrapper = HeadersRegistry[HeaderType.State].Filters.FirstOrDefault(el => el.Name.Equals("Created"));
                            if (headerCheckBoxWrapper != null)
                            {
                                headerCheckBoxWrapper.IsChecked = value;
                            }
                        }
                        break;
                }

                OnPropertyChanged(new PropertyChangedEventArgs("IsCheckCreatedIncl"));
            }
        }
        /// <summary>
        /// Include-side "updated" setting, mapped to the header filter named "Modified".
        /// </summary>
        public bool IsCheckUpdatedIncl
        {
            get { return fileRegTabsSettings[CurrentTab].IsCheckUpdatedIncl; }
            set
            {
                if (fileRegTabsSettings[CurrentTab].IsCheckUpdatedIncl == value)
                {
                    return;
                }
                fileRegTabsSettings[CurrentTab].IsCheckUpdatedIncl = value;
                switch (CurrentTab)
                {
                    case CreateMsiTabs.File:
                        SetVisibility(new bool?(true), true, false);
                        if (ListViewIsChecked)
                        {
                            // File list include filter named "Modified".
                            var headerCheckBoxWrapper = Headers[HeaderType.State].Filters.FirstOrDefault(el => el.Name.Equals("Modified"));
                            if (headerCheckBoxWrapper != null)
                            {
                                headerCheckBoxWrapper.IsChecked = value;
                            }
                        }
                        break;
                    case CreateMsiTabs.Registry:
                        SetVisibility(new bool?(true), false, true);
                        if (ListViewIsChecked)
                        {
                            var headerCheckBoxWrapper = HeadersRegistry[HeaderType.State].Filters.FirstOrDefault(el => el.Name.Equals("Modified"));
                            if (headerCheckBoxWrapper != null)
                            {
                                headerCheckBoxWrapper.IsChecked = value;
                            }
                        }
                        break;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("IsCheckUpdatedIncl"));
            }
        }
        /// <summary>
        /// Include-side "Deleted" setting for the current tab.
        /// </summary>
        public bool IsCheckDeletedIncl
        {
            get { return fileRegTabsSettings[CurrentTab].IsCheckDeletedIncl; }
            set
            {
                if (fileRegTabsSettings[CurrentTab].IsCheckDeletedIncl == value)
                {
                    return;
                }
                fileRegTabsSettings[CurrentTab].IsCheckDeletedIncl = value;
                switch (CurrentTab)
                {
                    case CreateMsiTabs.File:
                        SetVisibility(new bool?(true), true, false);
                        if (ListViewIsChecked)
                        {
                            // File list include filter named "Deleted".
                            var headerCheckBoxWrapper = Headers[HeaderType.State].Filters.FirstOrDefault(el => el.Name.Equals("Deleted"));
                            if (headerCheckBoxWrapper != null)
                            {
                                headerCheckBoxWrapper.IsChecked = value;
                            }
                        }
                        break;
                    case CreateMsiTabs.Registry:
                        SetVisibility(new bool?(true), false, true);
                        if (ListViewIsChecked)
                        {
                            // Registry list include filter named "Deleted".
                            var headerCheckBoxWrapper = HeadersRegistry[HeaderType.State].Filters.FirstOrDefault(el => el.Name.Equals("Deleted"));
                            if (headerCheckBoxWrapper != null)
                            {
                                headerCheckBoxWrapper.IsChecked = value;
                            }
                        }
                        break;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("IsCheckDeletedIncl"));
            }
        }

        /// <summary>
        /// Stored per tab like the other checkboxes. Unlike them, it only saves and notifies, with
        /// no SetVisibility call and no header sync.
        /// </summary>
        public bool IsCheckExcludeVisibility
        {
            get { return fileRegTabsSettings[CurrentTab].IsCheckExcludeVisibility; }
            set
            {
                if (fileRegTabsSettings[CurrentTab].IsCheckExcludeVisibility == value)
                {
                    return;
                }
                fileRegTabsSettings[CurrentTab].IsCheckExcludeVisibility = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsCheckExcludeVisibility"));
            }
        }

        /// <summary>
        /// Replacing the collection raises PropertyChanged on every set, even for the same
        /// instance, so bound tree views rebind to the new list.
        /// </summary>
        public DispatchedObservableCollection<TreeViewItemShortNew> TvItemsRegistry
        {
            get { return tvItemsRegistry; }
            set
            {
                tvItemsRegistry = value;
                OnPropertyChanged(new PropertyChangedEventArgs("TvItemsRegistry"));
            }
        }

        public DispatchedObservableCollection<TreeViewItemShortNew> TvItemsLocalDrives
        {
            get { return tvItemsLocalDrives; }
            set
            {
                tvItemsLocalDrives = value;
                OnPropertyChanged(new PropertyChangedEventArgs("TvItemsLocalDrives"));
            }
        }

        /// <summary>
        /// Setting any of these views replaces what the bound list shows. Changes inside an
        /// existing view, such as filter or sort, are tracked by the view itself.
        /// </summary>
        public ICollectionView LvInclFileView
        {
            get { return lvInclFileView; }
            set
            {
                lvInclFileView = value;
                OnPropertyChanged("LvInclFileView");
            }
        }

        public ICollectionView LvExclFileView
        {
            get { return lvExclFileView; }
            set
            {
                lvExclFileView = value;
                OnPropertyChanged("LvExclFileView");
            }
        }

        public ICollectionView LvInclRegistryView
        {
            get { return lvInclRegistryView; }
            set
            {
                lvInclRegistryView = value;
                OnPropertyChanged("LvInclRegistryView");
            }
        }

        public ICollectionView LvExclRegistryView
        {
            get { return lvExclRegistryView; }
            set
            {
                lvExclRegistryView = value;
                OnPropertyChanged("LvExclRegistryView");
            }
        }

        /// <summary>
        /// List-view counterpart of TvItemsLocalDrives; like the tree collections, replacing it
        /// always notifies.
        /// </summary>
        public DispatchedObservableCollection<TreeViewItemShortNew> LvItemsLocalDrives
        {
            get { return lvItemsLocalDrives; }
            set
            {
                lvItemsLocalDrives = value;
                OnPropertyChanged(new PropertyChangedEventArgs("LvItemsLocalDrives"));
            }
        }

        /// <summary>
        /// Registry items for the list view; assignment always raises PropertyChanged.
        /// </summary>
        public DispatchedObservableCollection<TreeViewItemShortNew> LvItemsRegistry
        {
            get { return lvItemsRegistry; }
            set
            {
                lvItemsRegistry = value;
                OnPropertyChanged(new PropertyChangedEventArgs("LvItemsRegistry"));
            }
        }



        #endregion
    }
}
