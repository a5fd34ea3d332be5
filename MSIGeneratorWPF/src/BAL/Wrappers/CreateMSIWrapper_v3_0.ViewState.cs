/*
 * Backs the bindable state of the create-MSI window, which has a file tab and a registry tab. It
 * exposes collection views, focus and view-kind flags, the current selection, per-state counts and
 * many ICommand properties, each wrapping a private handler in a fresh BaseCommand. Setting
 * SelectedItem updates item flags, derives SelectedBranch and refreshes the context menu. The view
 * kind is stored per tab in fileRegTabsSettings; changing it compares checkbox sets and re-filters
 * through SetVisibility, which pushes checkbox flags to tree items and refreshes the include and
 * exclude views. Sort keeps one shared column and direction and applies them to both views of the
 * current tab.
 */
using System.Windows;
using BusinessLayer;
using BusinessLayer.Configurations;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using MSIGeneratorWPF.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public partial class CreateMSIWrapper_v3_0 : BasicWrapper
    {
        /// <summary>
        /// Replacing the view always raises a change, even when the same view is assigned again;
        /// Sort and UpdateVisibilityForRegistryTab use it without a null check, so it must be
        /// assigned before either runs.
        /// </summary>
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
        /// Flat item list for the file tab; the ViewType setter passes it to SetCheckBoxesForFilter
        /// when the file tab switches to list view.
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
        /// Flat item list for the registry tab, filtered through the Type column's checkboxes in
        /// list view and in UpdateVisibilityForRegistryTab.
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

        /// <summary>
        /// Tab and menu sub-wrappers can only be assigned inside this class; SelectedItem and
        /// PressAlwaysExcludeButton call ContextMenuWrapper without a null check.
        /// </summary>
        public ApplicationTabWrapper ApplicationWrapper { get; private set; }

        public ContextMenuWrapper ContextMenuWrapper { get; private set; }

        public PropertiesTabWrapper PropertiesTabWrapper { get; private set; }

        public PermissionsTabWrapper PermissionsTabWrapper { get; private set; }

        public SystemResourcesTabWrapper SystemResourcesTabWrapper { get; private set; }

        public ShortcutTabWrapper ShortcutTabWrapper { get; private set; }

        /// <summary>
        /// The focus flags raise a notification only when the value actually changes, so rebinding
        /// the same focus state causes no extra updates.
        /// </summary>
        public bool InclTreeViewIsFocused
        {
            get { return inclTreeViewIsFocused; }
            set
            {
                if (value != inclTreeViewIsFocused)
                {
                    inclTreeViewIsFocused = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("InclTreeViewIsFocused"));
                }
            }
        }


        public bool ExclTreeViewIsFocused
        {
            get { return exclTreeViewIsFocused; }
            set
            {
                if (value != exclTreeViewIsFocused)
                {
                    exclTreeViewIsFocused = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("ExclTreeViewIsFocused"));
                }
            }
        }

        public bool TreeListIsFocused
        {
            get { return treeListIsFocused; }
            set
            {
                if (value != treeListIsFocused)
                {
                    treeListIsFocused = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("TreeListIsFocused"));
                }
            }
        }


        /// <summary>
        /// Derived from the current tab's view kind rather than stored. Writing false leaves the
        /// view kind alone, so a radio button that is being unchecked changes nothing; the
        /// notification is raised either way so the binding rereads the derived value.
        /// </summary>
        public bool TreeViewIsChecked
        {
            get { return ViewType == ViewKind.TreeView; }
            set
            {
                if (value)
                {
                    ViewType = ViewKind.TreeView;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("TreeViewIsChecked"));
            }
        }

        public bool TreeListIsChecked
        {
            get { return ViewType == ViewKind.TreeList; }
            set
            {
                if (value)
                {
                    ViewType = ViewKind.TreeList;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("TreeListIsChecked"));
            }
        }

        public bool ListViewIsChecked
        {
            get { return ViewType == ViewKind.ListView; }
            set
            {
                if (value)
                {
                    ViewType = ViewKind.ListView;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("ListViewIsChecked"));
            }
        }

        /// <summary>
        /// Untyped and raises no notification; whatever the view assigns is stored as is.
        /// </summary>
        public IList SelectedItems { get; set; }

        /// <summary>
        /// Keeps one item flagged as selected and derives the branch from it. Selecting file F
        /// inside folder D sets F.IsSelected, expands D and makes F the branch; selecting folder D
        /// inside P makes P the branch, and a top-level folder with no parent gives a null branch.
        /// </summary>
        public TreeViewItemShortNew SelectedItem
        {
            get { return selectedItem; }
            set
            {
                // Reassigning the same reference returns before any flag, notification or menu
                // refresh happens.
                if (ReferenceEquals(selectedItem, value))
                {
                    return;
                }
                // Clearing the old item first keeps IsSelected true on at most one item reached
                // through this setter.
                if (selectedItem != null)
                {
                    selectedItem.IsSelected = false;
                }
                selectedItem = value;
                if (selectedItem != null)
                {
                    selectedItem.IsSelected = true;
                    if (selectedItem.Parent != null)
                    {
                        selectedItem.Parent.IsExpanded = true;
                    }
                };
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedItem"));

                // File and registry-value nodes are their own branch, and any other node type
                // hands the branch to its parent. The field is assigned before this point, so the
                // SelectedBranch setter's comparison with SelectedItem already sees the new item.
                if (selectedItem != null && !ReferenceEquals(SelectedBranch, selectedItem))
                {
                    if (selectedItem.DiffFileNode.ItemType == TNode.NodeType.File ||
                         selectedItem.DiffFileNode.ItemType == TNode.NodeType.RegValue)
                    {
                        SelectedBranch = selectedItem;
                    }
                    else
                    {
                        SelectedBranch = selectedItem.Parent;
                    }
                }
                else if (selectedItem == null)
                {
                    SelectedBranch = null;
                }

                // Runs on every effective change, including a change to null, so menu items follow
                // the current selection.
                ContextMenuWrapper.Refresh();
            }
        }

        /// <summary>
        /// Moves the IsSelectedBranch flag from the old branch to the new one and raises a
        /// notification only when the reference differs. The branch is expanded unless it is the
        /// selected item itself, which happens when a file or registry value is selected.
        /// </summary>
        public TreeViewItemShortNew SelectedBranch
        {
            get { return selectedBranch; }
            set
            {
                if (!ReferenceEquals(selectedBranch, value))
                {
                    if (selectedBranch != null)
                    {
                        selectedBranch.IsSelectedBranch = false;
                    }

                    selectedBranch = value;

                    if (selectedBranch != null)
                    {
                        selectedBranch.IsSelectedBranch = true;
                        if (!ReferenceEquals(selectedBranch, SelectedItem))
                        {
                            selectedBranch.IsExpanded = true;
                        }
                    };
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedBranch"));
                }
            }
        }

        /// <summary>
        /// Counts per State, replaced as a whole by UpdateRegistryInfo or UpdateFileInfo; the
        /// setter raises a notification on every assignment with no equality check.
        /// </summary>
        public Dictionary<State, uint> InclRegistryValueInfo
        {
            get { return inclRegistryValueInfo; }
            set
            {
                inclRegistryValueInfo = value;
                OnPropertyChanged(new PropertyChangedEventArgs("InclRegistryValueInfo"));
            }
        }

        public Dictionary<State, uint> ExclRegistryValueInfo
        {
            get { return exclRegistryValueInfo; }
            set
            {
                exclRegistryValueInfo = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ExclRegistryValueInfo"));
            }
        }

        public Dictionary<State, uint> InclFileInfo
        {
            get { return inclFileInfo; }
            set
            {
                inclFileInfo = value;
                OnPropertyChanged(new PropertyChangedEventArgs("InclFileInfo"));
            }
        }

        public Dictionary<State, uint> ExclFileInfo
        {
            get { return exclFileInfo; }
            set
            {
                exclFileInfo = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ExclFileInfo"));
            }
        }

        /// <summary>
        /// A null argument empties the current collection before the field is replaced.
        /// </summary>
        public DispatchedObservableCollection<ZlpFileInfo> RecentProjects
        {
            get { return recentProjects; }
            private set
            {
                if (value == null)
                {
                    recentProjects.Clear();
                }
                recentProjects = value;
            }
        }

        /// <summary>
        /// Each read of a command property builds a new BaseCommand around the same handler.
        /// </summary>
        public ICommand OpenMsiEditorPackageCommand
        {
            get { return new BaseCommand(OpenMsiEditorPackage); }
        }

        public ICommand SupportForumCommand
        {
            get { return new BaseCommand(SupportForum); }
        }

        public ICommand DownloadNewVersionCommand
        {
            get { return new BaseCommand(DownloadNewVersion); }
        }

        public ICommand GridViewClickCommand { get { return new BaseCommand(GridViewClick); } }

        /// <summary>
        /// Turns a click on a GridView column header into a sort. Clicks from a ToggleButton, from
        /// anything other than a GridViewColumnHeader, or on a header without a column are ignored.
        /// The sort key comes from the first available of: the DisplayMemberBinding path, the name
        /// of the Grid at the root of the cell template, the header string, or the Header's text. A
        /// column bound to "Size" therefore sorts by "Size". If no key is found, nothing happens.
        /// </summary>
        private void GridViewClick(object args)
        {
            var routedEventArgs = args as RoutedEventArgs;
            if (routedEventArgs == null)
            {
                return;
            }
            if (routedEventArgs.OriginalSource is System.Windows.Controls.Primitives.ToggleButton)
            {
                return;
            }

            string headerType = string.Empty;
            var columnHeader = routedEventArgs.OriginalSource as GridViewColumnHeader;
            if (columnHeader == null)
            {
                return;
            }

            // headerType stays empty unless the header content is a Header; in that case Sort
            // still sorts but leaves the header arrows unchanged, because the enum parse fails.
            var header = columnHeader.Content as Header;
            if (header != null)
            {
                headerType = header.HeaderType.ToString();
            }

            if (columnHeader.Column == null)
            {
                return;
            }

            var bindingPath = columnHeader.Column.DisplayMemberBinding as Binding;
            Grid content = null;
            if (columnHeader.Column.CellTemplate != null)
            {
                // LoadContent builds a new instance of the template each click, only to read the
                // root element's Name.
                content = columnHeader.Column.CellTemplate.LoadContent() as Grid;
            }

            string column;
            if (bindingPath != null)
            {
                column = bindingPath.Path.Path;
            }
            else if (content != null)
            {
                column = content.Name;
            }
            else
            {
                column = columnHeader.Column.Header as string;
                if (column == null && columnHeader.Column.Header is Header)
                {
                    column = (columnHeader.Column.Header as Header).HeaderText;
                }
            }

            if (string.IsNullOrEmpty(column))
            {
                return;
            }

            // The sort runs on the pooled instance for this form, and the method returns quietly
            // if the pool holds no wrapper of this type.
            var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
            if (createMsiWrapper == null)
            {
                return;
            }

            // The wait cursor object is disposed as soon as Sort returns or throws.
            using (new OverrideCursor(Cursors.Wait))
            {
                createMsiWrapper.Sort(column, headerType);
            }
        }

        public ICommand AddToExclusionListCommand
        {
            get { return new BaseCommand(AddToExclusionList); }
        }

        public ICommand PressAlwaysExcludeButtonCommand
        {
            get { return new BaseCommand(PressAlwaysExcludeButton); }
        }

        public ICommand ShowLookupCommand
        {
            get { return new BaseCommand(ShowHideLookUp); }
        }

        public ICommand CloseFormCommand
        {
            get { return new BaseCommand(CloseForm); }
        }

        public ICommand HomeScreenCommand
        {
            get { return new BaseCommand(HomeScreen); }
        }

        public ICommand CaptureNewPackageCommand
        {
            get { return new BaseCommand(CaptureNewPackage); }
        }

        public ICommand OpenPackageCommand
        {
            get { return new BaseCommand(OpenPackage); }
        }

        public ICommand SavePackageCommand
        {
            get { return new BaseCommand(SavePackage); }
        }

        public ICommand SavePackageAsCommand
        {
            get { return new BaseCommand(SavePackageAs); }
        }

        public ICommand BuildPackageCommand
        {
            get { return new BaseCommand(BuildPackage); }
        }

        public ICommand CancelBuildPackageCommand
        {
            get { return new BaseCommand(CancelBuildPackage); }
        }

        public ICommand OptionCommand
        {
            get { return new BaseCommand(Option); }
        }

        public ICommand ProductPageCommand
        {
            get { return new BaseCommand(ProductPage); }
        }

        public ICommand EmailToSupportCommand
        {
            get { return new BaseCommand(EmailToSupport); }
        }

        public ICommand BuyNowCommand
        {
            get { return new BaseCommand(BuyNow); }
        }

        public ICommand FullEvaluationCommand
        {
            get { return new BaseCommand(FullEvaluation); }
        }

        public ICommand GettingStartedGuideCommand
        {
            get { return new BaseCommand(GettingStartedGuide); }
        }

        public ICommand LicenseAgreementCommand
        {
            get { return new BaseCommand(LicenseAgreement); }
        }

        public ICommand ApsOpenCommand
        {
            get { return new BaseCommand(ApsOpen); }
        }

        public ICommand AboutCommand
        {
            get { return new BaseCommand(About); }
        }

        public ICommand FilterOpenCommand
        {
            get { return new BaseCommand(FilterOpen); }
        }

        public ICommand GetFocusTreeViewInCheckedButtonCommand
        {
            get { return new BaseCommand(GetFocusTreeViewInCheckedButton); }
        }

        public ICommand KeyDownCommand
        {
            get { return new BaseCommand(KeyDown); }
        }

        public ICommand InclCommand
        {
            get { return new BaseCommand(Incl); }
        }

        public ICommand ExclCommand
        {
            get { return new BaseCommand(Excl); }
        }

        public ICommand JumpToCommand
        {
            get { return new BaseCommand(JumpTo); }
        }

        public ICommand SetSelectedItemCommand
        {
            get { return new BaseCommand(SetSelectedItem); }
        }

        public ICommand SetSelectedBranchItemCommand
        {
            get { return new BaseCommand(SetSelectedBranchItem); }
        }

        public ICommand SetSelectedItemInListViewCommand
        {
            get { return new BaseCommand(SetSelectedItemInListView); }
        }

        public ICommand ExportCommand
        {
            get { return new BaseCommand(Export); }
        }

        public ICommand GetInclTreeViewFocusCommand
        {
            get { return new BaseCommand(GetInclTreeViewFocus); }
        }

        public ICommand GetExclTreeViewFocusCommand
        {
            get { return new BaseCommand(GetExclTreeViewFocus); }
        }

        public ICommand GetTreeListFocusCommand
        {
            get { return new BaseCommand(GetTreeListFocus); }
        }

        public ICommand CreateDriveCommand
        {
            get { return new BaseCommand(CreateDrive); }
        }

        public ICommand CreateFolderCommand
        {
            get { return new BaseCommand(CreateFolder); }
        }

        public ICommand ImportFolderCommand
        {
            get { return new BaseCommand(ImportFolder); }
        }

        public ICommand ImportFilesCommand
        {
            get { return new BaseCommand(ImportFiles); }
        }

        public ICommand ImportRegistryCommand
        {
            get { return new BaseCommand(ImportRegistry); }
        }

        public ICommand SelectionTabCommand
        {
            get { return new BaseCommand(SelectionTab); }
        }

        public ICommand OpenRecentProjectCommand
        {
            get { return new BaseCommand(OpenRecentProject); }
        }

        /// <summary>
        /// True only when the MSI option is checked and GUID generation is not: IsMsiChecked true
        /// with IsCheckedGenerateGUID false gives true, and every other combination gives false.
        /// </summary>
        public bool ChechGenerateGUIDs
        {
            get
            {
                if (ApplicationWrapper.IsCheckedGenerateGUID || !ApplicationWrapper.IsMsiChecked)
                    return false;

                return true;
            }
        }

        private Task ProgressTimeTask { get; set; }

        private CancellationTokenSource TokenSource { get; set; }

        /// <summary>
        /// Assigning the same tab returns at once; an actual change calls UpdateCheckBoxes after
        /// the field is written.
        /// </summary>
        public CreateMsiTabs CurrentTab
        {
            get { return currentTab; }
            private set
            {
                if (currentTab == value)
                {
                    return;
                }

                currentTab = value;
                UpdateCheckBoxes();
            }
        }

        /// <summary>
        /// The view kind is stored per tab, so fileRegTabsSettings must hold an entry for
        /// CurrentTab, and each tab remembers its own kind.
        /// </summary>
        private ViewKind ViewType
        {
            get { return fileRegTabsSettings[CurrentTab].ViewType; }
            set
            {
                if (value == fileRegTabsSettings[CurrentTab].ViewType)
                {
                    return;
                }

                // Computed before ViewType is written: the left side holds the checkbox values now
                // in force, and the right side those saved for the target view kind in CheckBoxes.
                // For example, if Created is checked on the include side now but unchecked in the
                // saved set, the include side counts as changed.
                var isIineCheckboxesChanged = fileRegTabsSettings[CurrentTab].IsCheckCreatedIncl != fileRegTabsSettings[CurrentTab].CheckBoxes[value].IsCheckCreatedIncl ||
                                              fileRegTabsSettings[CurrentTab].IsCheckUpdatedIncl != fileRegTabsSettings[CurrentTab].CheckBoxes[value].IsCheckUpdatedIncl ||
                                              fileRegTabsSettings[CurrentTab].IsCheckDeletedIncl != fileRegTabsSettings[CurrentTab].CheckBoxes[value].IsCheckDeletedIncl;

                var isExclCheckboxesChanged = fileRegTabsSettings[CurrentTab].IsCheckCreatedExcl != fileRegTabsSettings[CurrentTab].CheckBoxes[value].IsCheckCreatedExcl ||
                                              fileRegTabsSettings[CurrentTab].IsCheckUpdatedExcl != fileRegTabsSettings[CurrentTab].CheckBoxes[value].IsCheckUpdatedExcl ||
                                              fileRegTabsSettings[CurrentTab].IsCheckDeletedExcl != fileRegTabsSettings[CurrentTab].CheckBoxes[value].IsCheckDeletedExcl;


                fileRegTabsSettings[CurrentTab].ViewType = value;

                // Entering list view rebuilds the filter checkboxes from the Extension column for
                // files or the Type column for registry, using the tab's flat list.
                if (value == ViewKind.ListView)
                {
                    switch (CurrentTab)
                    {
                        case CreateMsiTabs.File:
                            SetCheckBoxesForFilter(Headers[HeaderType.Extension], LvItemsLocalDrives);
                            break;
                        case CreateMsiTabs.Registry:
                            SetCheckBoxesForFilter(HeadersRegistry[HeaderType.Type], LvItemsRegistry);
                            break;
                    }
                }

                // Only the tab in use and only the changed side are re-filtered. On the file tab,
                // a changed include side calls SetVisibility(true, true, false), which reapplies
                // include visibility to files alone. All six checkbox properties are then raised
                // so their bindings reread the new set.
                if (isIineCheckboxesChanged || isExclCheckboxesChanged)
                {
                    switch (CurrentTab)
                    {
                        case CreateMsiTabs.File:
                            if (isIineCheckboxesChanged)
                            {
                                SetVisibility(true, true, false);
                            }
                            if (isExclCheckboxesChanged)
                            {
                                SetVisibility(false, true, false);
                            }
                            break;
                        case CreateMsiTabs.Registry:
                            if (isIineCheckboxesChanged)
                            {
                                SetVisibility(true, false, true);
                            }
                            if (isExclCheckboxesChanged)
                            {
                                SetVisibility(false, false, true);
                            }
                            break;
                    }

                    OnPropertyChanged(new PropertyChangedEventArgs("IsCheckCreatedIncl"));
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCheckUpdatedIncl"));
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCheckDeletedIncl"));
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCheckCreatedExcl"));
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCheckUpdatedExcl"));
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCheckDeletedExcl"));
                }
                // Raised on every actual change of view kind, whether or not any checkbox
                // differed.
                OnPropertyChanged(new PropertyChangedEventArgs("IsCheckExcludeVisibility"));
            }
        }

        /// <summary>
        /// Recomputes include visibility for each given registry path that FindItemInTreeByPath
        /// finds, skipping paths it does not find. It then rebuilds the Type filter checkboxes,
        /// reinstalls both list filters as IsVisibleIncl and IsVisibleExcl, refreshes both views
        /// and recounts the registry statistics.
        /// </summary>
        public void UpdateVisibilityForRegistryTab(string[] paths)
        {
            TreeViewItemShortNew item;
            foreach (var path in paths)
            {
                item = FindItemInTreeByPath(path, TvItemsRegistry);
                if (item != null)
                {
                    item.TreeViewItemShortNewVisible(IsCheckCreatedIncl, IsCheckUpdatedIncl, IsCheckDeletedIncl);
                }
            }
            SetCheckBoxesForFilter(HeadersRegistry[HeaderType.Type], LvItemsRegistry);
            LvInclRegistryView.Filter = o => ((TreeViewItemShortNew)o).IsVisibleIncl;
            LvInclRegistryView.Refresh();
            LvExclRegistryView.Filter = o => ((TreeViewItemShortNew)o).IsVisibleExcl;
            LvExclRegistryView.Refresh();
            UpdateRegistryInfo();
        }

        /// <summary>
        /// Sets the include flag depth-first on the key, each of its values, then every subkey. Key
        /// A with values v1, v2 and subkey B holding v3 ends with all five flagged. A null SubKeys
        /// list ends the recursion, while Values is iterated without a null check, and recursion
        /// depth equals key nesting depth.
        /// </summary>
        public void InclExclForKeyAndAllSubKeys(TRegKey key, bool incl)
        {
            key.IsIncluded = incl;
            
            foreach (var value in key.Values)
            {
                value.IsIncluded = incl;
            }
            if (key.SubKeys == null)
            {
                return;
            }
            foreach (var subKey in key.SubKeys)
            {
                InclExclForKeyAndAllSubKeys(subKey, incl);
            }
        }

        /// <summary>
        /// Replaces both file dictionaries through their properties, raising two notifications;
        /// diffModel and its LocalDrives must be loaded.
        /// </summary>
        public void UpdateFileInfo()
        {
            InclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Include);
            ExclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Exclude);
        }

        /// <summary>
        /// Registry counterpart of UpdateFileInfo, recounting values on the include and exclude
        /// sides from diffModel.
        /// </summary>
        public void UpdateRegistryInfo()
        {
            InclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo(IncExcl.Include);
            ExclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo(IncExcl.Exclude);
        }

        /// <summary>
        /// Clicking a new column starts ascending, and clicking the same column again flips the
        /// direction. Name, Name, Name, Size gives Ascending, Descending, Ascending, Ascending.
        /// sortProperty and sortOrder are shared by both tabs, so clicking Name on the file tab and
        /// then Name on the registry tab gives Descending. On any other tab only these two fields
        /// change.
        /// </summary>
        public void Sort(string sortBy, string headerType)
        {
            sortOrder = sortProperty != sortBy ? ListSortDirection.Ascending : sortOrder == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            sortProperty = sortBy;
            HeaderType parsedHeaderType;
            SortDescription sd;
            if (CurrentTab == CreateMsiTabs.File)
            {
                // Header arrows change only when headerType names a HeaderType value: the matching
                // header gets the new direction and every other header is reset to None.
                if (Enum.TryParse(headerType, out parsedHeaderType))
                {
                    foreach (var header in Headers)
                    {
                        if (header.Key == parsedHeaderType)
                        {
                            header.Value.SortDirection = sortOrder == ListSortDirection.Ascending ? SortDirectionType.Ascending : SortDirectionType.Descending;
                        }
                        else
                        {
                            header.Value.SortDirection = SortDirectionType.None;
                        }

                    }
                }
                // Both the include and exclude views get the same single SortDescription, cleared
                // first so earlier keys do not remain as secondary sorts; sortBy must name a
                // property of the listed items.
                sd = new SortDescription(sortBy, sortOrder);

                LvInclFileView.SortDescriptions.Clear();
                LvInclFileView.SortDescriptions.Add(sd);
                LvInclFileView.Refresh();
                LvExclFileView.SortDescriptions.Clear();
                LvExclFileView.SortDescriptions.Add(sd);
                LvExclFileView.Refresh();
            }
            // Same sequence for the registry tab, using HeadersRegistry and the registry views.
            if (CurrentTab == CreateMsiTabs.Registry)
            {
                if (Enum.TryParse(headerType, out parsedHeaderType))
                {
                    foreach (var header in HeadersRegistry)
                    {
                        if (header.Key == parsedHeaderType)
                        {
                            header.Value.SortDirection = sortOrder == ListSortDirection.Ascending ? SortDirectionType.Ascending : SortDirectionType.Descending;
                        }
                        else
                        {
                            header.Value.SortDirection = SortDirectionType.None;
                        }

                    }
                }
                sd = new SortDescription(sortBy, sortOrder);

                LvInclRegistryView.SortDescriptions.Clear();
                LvInclRegistryView.SortDescriptions.Add(sd);
                LvInclRegistryView.Refresh();
                LvExclRegistryView.SortDescriptions.Clear();
                LvExclRegistryView.SortDescriptions.Add(sd);
                LvExclRegistryView.Refresh();
            }
        }

        /// <summary>
        /// isIncl chooses the side. With false, items get the exclude checkboxes and only the
        /// exclude views refresh; with true, the include checkboxes and only the include views;
        /// with null, the include checkboxes are passed along with null and both views refresh.
        /// SetVisibility(false, true, false) touches only file items and LvExclFileView.
        /// </summary>
        public void SetVisibility(bool? isIncl = null, bool inFile = true, bool inRegistry = true)
        {
            if (inFile)
            {
                foreach (var item in TvItemsLocalDrives)
                {
                    item.TreeViewItemShortNewVisible((isIncl != null && !(bool)isIncl) ? IsCheckCreatedExcl : IsCheckCreatedIncl,
                                                     (isIncl != null && !(bool)isIncl) ? IsCheckUpdatedExcl : IsCheckUpdatedIncl,
                                                     (isIncl != null && !(bool)isIncl) ? IsCheckDeletedExcl : IsCheckDeletedIncl,
                                                     isIncl);
                }
                if ((isIncl != null && (bool)isIncl) || isIncl == null)
                {
                    LvInclFileView.Refresh();
                }
                if ((isIncl != null && !(bool)isIncl) || isIncl == null)
                {
                    LvExclFileView.Refresh();
                }
            }
            
            if (inRegistry)
            {
                foreach (var item in TvItemsRegistry)
                {
                    item.TreeViewItemShortNewVisible((isIncl != null && !(bool)isIncl) ? IsCheckCreatedExcl : IsCheckCreatedIncl,
                                                     (isIncl != null && !(bool)isIncl) ? IsCheckUpdatedExcl : IsCheckUpdatedIncl,
                                                     (isIncl != null && !(bool)isIncl) ? IsCheckDeletedExcl : IsCheckDeletedIncl,
                                                     isIncl);
                }

                if ((isIncl != null && (bool)isIncl) || isIncl == null)
                {
                    LvInclRegistryView.Refresh();
                }
                if ((isIncl != null && !(bool)isIncl) || isIncl == null)
                {
                    LvExclRegistryView.Refresh();
                }
            }
        }

        /// <summary>
        /// Acts only when the window becomes visible: it refreshes the form, then asks the pooled
        /// select-mode wrapper, if there is one, to remove its run-once registry key. Any exception
        /// from that removal is logged as a warning and swallowed, so the form still appears.
        /// </summary>
        public void VisibleChange(DependencyPropertyChangedEventArgs args)
        {
            var isVisible = (bool)args.NewValue;
            if (!isVisible) return;
            UpdateCreateMsiNewForm();
            try
            {
                var selectModeNewWrapper = Pools.GetWrapper(FormName.SelectModeNew_v3_0) as SelectModeNewWrapper_v3_0;
                selectModeNewWrapper?.RemoveRunOnceKey();
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Error during remove key from Registry: {0}", ex.Message);
            }
        }

        /// <summary>
        /// LastTenSnaps holds semicolon-separated paths. Paths whose file no longer exists are
        /// dropped, and the order is reversed so the last stored path comes first. With "a;b;c" and
        /// b missing, the list shows c, then a.
        /// </summary>
        public void UpdateRecentProjectsList()
        {
            var urlList = GeneralConfiguration.LastTenSnaps.Split(';')
                                              .Where(ZlpIOHelper.FileExists)
                                              .Select(path => new ZlpFileInfo(path))
                                              .ToList();

            urlList.Reverse();

            RecentProjects.Clear();
            RecentProjects.AddRange(urlList);
        }

        /// <summary>
        /// Clears the header template of every column, then asks func for the direction of path in
        /// lv and gives the clicked column an up or down arrow template from the application
        /// resources. A null direction leaves every column without an arrow; a view that is not a
        /// GridView is left untouched.
        /// </summary>
        public void ShowSortingArrow(GridViewColumnHeader columnHeader, ListView lv, string path, Func<string, ListView, ListSortDirection?> func)
        {
            var gridView = lv.View as GridView;
            if (gridView != null)
            {
                foreach (var column in gridView.Columns)
                {
                    column.HeaderTemplate = null;
                }

                var direction = func(path, lv);
                if (direction == ListSortDirection.Ascending)
                {
                    columnHeader.Column.HeaderTemplate = Application.Current.Resources["HeaderTemplateArrowUp"] as DataTemplate;
                }
                if (direction == ListSortDirection.Descending)
                {
                    columnHeader.Column.HeaderTemplate = Application.Current.Resources["HeaderTemplateArrowDown"] as DataTemplate;
                }
            }
        }

        /// <summary>
        /// The flag is true only while the first Refresh runs, so the menu is rebuilt in
        /// always-exclude mode just before it opens at the button. Opening a context menu does not
        /// block, so the flag is reset and the menu refreshed again right after it opens. The
        /// button must have a ContextMenu.
        /// </summary>
        private void PressAlwaysExcludeButton(object args)
        {
            var button = args as Button;
            if (button == null)
            {
                return;
            }

            IsAlwaysExcludeButtonPressed = true;
            ContextMenuWrapper.Refresh();

            var cm = button.ContextMenu;

            cm.PlacementTarget = button;
            cm.IsOpen = true;

            IsAlwaysExcludeButtonPressed = false;
            ContextMenuWrapper.Refresh();
        }
    }
}
