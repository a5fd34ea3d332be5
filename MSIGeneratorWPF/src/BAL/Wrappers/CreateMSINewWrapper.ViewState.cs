/*
 * Holds the view state and command surface of the package-creation window. It covers focus flags,
 * per-tab view kinds, the selected item and its branch, include/exclude counts, column sorting,
 * visibility filters and the recent-projects list. Setting SelectedItem updates the item's
 * IsSelected flag, expands its parent, derives SelectedBranch and refreshes the context menu.
 * ViewType and the check-box state are read from fileRegTabsSettings under the current CurrentTab,
 * so each tab keeps its own view kind and filters. A header click resolves a property path and
 * calls Sort, which orders the include and exclude views together. SetVisibility reapplies the
 * created/updated/deleted flags to the tree roots and refreshes the matching views.
 */
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Snapshots;
using BusinessLayer.SnapshotsNew;
using BusinessLayer.TreeProcessing;
using BusinessLayer.TreeProcessing.ContentComparison;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIEditor;
using MSIGeneratorWPF.BAL.Logic;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
using MSIGeneratorWPF.Dialogs;
using MSIGeneratorWPF.Models;
using MSIGeneratorWPF.Utils;
using MSIGeneratorWPF.Validator;
using MSIGeneratorWPF.Views;
using MSILayer;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public partial class CreateMSINewWrapper:BasicWrapper
    {
        #region Properties

        /// <summary>
        /// Per-tab helper wrappers exposed for binding; their setters are private, so only this
        /// class assigns them.
        /// </summary>
        public PropertiesTabWrapper PropertiesTabWrapper { get; private set; }
        public PermissionsTabWrapper PermissionsTabWrapper { get; private set; }
        public SystemResourcesTabWrapper SystemResourcesTabWrapper { get; private set; }
        public ShortcutTabWrapper ShortcutTabWrapper { get; private set; }
        #endregion

        /// <summary>
        /// Each focus flag raises PropertyChanged only when the value really changes, so
        /// re-assigning the same value from the view produces no notification.
        /// </summary>
        public bool InclTreeViewIsFocused
        {
            get { return inclTreeViewIsFocused; }
            set
            {
                if (value!=inclTreeViewIsFocused)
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
        /// Derived from the current tab's ViewType rather than stored. Writing false changes
        /// nothing but still raises this property's notification, so a bound radio button re-reads
        /// the real state. This setter does not announce TreeListIsChecked or ListViewIsChecked.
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

        /// <summary>
        /// Same pattern as TreeViewIsChecked, for the tree-list view kind.
        /// </summary>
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

        /// <summary>
        /// Same pattern as TreeViewIsChecked, for the list view kind.
        /// </summary>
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
        /// Non-generic list filled by the view; it has a plain setter and raises no change
        /// notification.
        /// </summary>
        public System.Collections.IList SelectedItems { get; set; }
        
        /// <summary>
        /// Keeps IsSelected on the tree items in step with this property and derives SelectedBranch
        /// from the new selection.
        /// </summary>
        public TreeViewItemShortNew SelectedItem
        {
            get { return selectedItem; }
            set
            {
                // Reference comparison makes assigning the same item again a no-op, with no
                // notification and no context-menu refresh.
                if (object.ReferenceEquals(selectedItem, value))
                {
                    return;
                }

                // The previous item's flag is cleared first, so this property leaves IsSelected
                // set on one item at most.
                if (selectedItem != null)
                {
                    selectedItem.IsSelected = false;
                }

                selectedItem = value;

                if (selectedItem != null)
                {
                    selectedItem.IsSelected = true;
                    // Only the immediate parent is expanded, so the newly selected node is shown
                    // inside an opened parent.
                    if (selectedItem.Parent != null)
                    {
                        selectedItem.Parent.IsExpanded = true;
                    }
                }

                OnPropertyChanged(new PropertyChangedEventArgs("SelectedItem"));

                // A file or registry value counts as its own branch; any other node type makes its
                // parent the branch. Selecting a folder therefore marks the folder's parent as
                // branch, and a top node without a parent sets the branch to null. When the new
                // item already is the branch, nothing changes.
                if (selectedItem != null && !ReferenceEquals(SelectedBranch, selectedItem))
                {
                    if (selectedItem.DiffFileNode.ItemType == TNode.NodeType.RegistryValue ||
                        selectedItem.DiffFileNode.ItemType == TNode.NodeType.File)
                    {
                        SelectedBranch = selectedItem;
                    }
                    else
                    {
                        SelectedBranch = selectedItem.Parent;
                    }
                }
                else
                {
                    // A null selection also clears the branch. A non-null item that equals the
                    // current branch leaves the branch untouched.
                    if (selectedItem == null)
                    {
                        SelectedBranch = null;
                    }
                }

                // Runs after every real change so the context-menu entries match the new
                // selection.
                ContextMenuWrapper.Refresh();
            }   
        }

        /// <summary>
        /// Moves the IsSelectedBranch flag from the old node to the new one and notifies only when
        /// the reference differs. A branch that is not also the selected item is expanded, while a
        /// file or value chosen as its own branch is left as is.
        /// </summary>
        public TreeViewItemShortNew SelectedBranch
        {
            get { return selectedBranch; }
            set
            {
                if (!object.ReferenceEquals(selectedBranch, value))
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
                    }
                    
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedBranch"));
                }
            }
        }

        /// <summary>
        /// Count per State for the included registry values, filled by UpdateRegistryInfo. The
        /// setter notifies on every assignment, even of the same dictionary.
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

        /// <summary>
        /// Count per State for the included files, filled by UpdateFileInfo, with the same
        /// always-notify setter.
        /// </summary>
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
        /// Every command getter builds a new BaseCommand on each read, so a binding keeps whichever
        /// instance it read first.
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

        #region GridViewClick
        public ICommand GridViewClickCommand
        {
            get { return new BaseCommand(GridViewClick); }
        }

        /// <summary>
        /// Turns a click on a list column header into a sort call.
        /// </summary>
        private void GridViewClick(object args)
        {
            var arguments = args as RoutedEventArgs;
            if (arguments == null)
                return;

            // Clicks whose original source is a ToggleButton inside the header are ignored, so
            // that control does not also trigger sorting.
            if (arguments.OriginalSource is System.Windows.Controls.Primitives.ToggleButton)
                return;

            // Stays empty when the header content is not a Header. Enum.TryParse in Sort then
            // fails, so the sort arrows stay unchanged while the view is still sorted.
            string headerType = String.Empty;

            var columnHeader = arguments.OriginalSource as GridViewColumnHeader;

            if (columnHeader == null)
                return;
            
            //get HeaderType for MainWindow
            var header = columnHeader.Content as Header;
            if (header != null)
            {
                headerType = header.HeaderType.ToString();
            }

            if (columnHeader.Column == null)
                return;

            //get path for source of sorting for Main and Registry window
            //Check path from Binding
            var binding = columnHeader.Column.DisplayMemberBinding as Binding;
                
            //check path from Header Grid (with Binding)
            var grid = columnHeader.Column.CellTemplate != null ? columnHeader.Column.CellTemplate.LoadContent() as Grid : null;

            // Path lookup order is: the DisplayMemberBinding path, then the Name of a Grid loaded
            // from the cell template, then the header itself when it is a string, then
            // Header.HeaderText. A column with DisplayMemberBinding to "Name" therefore sorts by
            // "Name". LoadContent builds a new instance of the template on every click.
            var path = binding != null ? binding.Path.Path :
                      (grid != null ? grid.Name :
                      columnHeader.Column.Header as string);

            if (path == null && columnHeader.Column.Header is Header)
                path = (columnHeader.Column.Header as Header).HeaderText;

            // Without a path there is nothing to sort by, so the click is dropped.
            if(String.IsNullOrEmpty(path))
                return;

            // The sort runs on the wrapper held in Pools for this form, not necessarily on this
            // instance; if the pool returns nothing of this type, the click has no effect.
            var wrapper = Pools.GetWrapper(FormName.CreateMSINew) as CreateMSINewWrapper;

            if (wrapper == null)
                return;

            // The wait cursor lasts for the whole Sort call; the using block disposes the cursor
            // object even if Sort throws.
            using (new OverrideCursor(Cursors.Wait))
            {
                wrapper.Sort(path, headerType);
            }
        }
        #endregion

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

        private Task ProgressTimeTask { get; set; }
        private CancellationTokenSource TokenSource { get; set; }

        /// <summary>
        /// Setting the same tab does nothing. A real change calls UpdateCheckBoxes so the check
        /// boxes reflect the newly current tab.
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
        /// Stored per tab in fileRegTabsSettings under CurrentTab, so switching tabs also switches
        /// which view kind is read and written.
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

                // Compares the tab's current inclusion flags with those stored in CheckBoxes for
                // the target view kind. For example, if Created is checked now but unchecked in
                // the stored list-view set, isChangedIncl becomes true. These comparisons run
                // before ViewType is written.
                var isChangedIncl = fileRegTabsSettings[CurrentTab].IsCheckCreatedIncl != fileRegTabsSettings[CurrentTab].CheckBoxes[value].IsCheckCreatedIncl ||
                                    fileRegTabsSettings[CurrentTab].IsCheckUpdatedIncl != fileRegTabsSettings[CurrentTab].CheckBoxes[value].IsCheckUpdatedIncl ||
                                    fileRegTabsSettings[CurrentTab].IsCheckDeletedIncl != fileRegTabsSettings[CurrentTab].CheckBoxes[value].IsCheckDeletedIncl;

                // Same comparison for the three exclusion flags.
                var isChangedExcl = fileRegTabsSettings[CurrentTab].IsCheckCreatedExcl != fileRegTabsSettings[CurrentTab].CheckBoxes[value].IsCheckCreatedExcl ||
                                    fileRegTabsSettings[CurrentTab].IsCheckUpdatedExcl != fileRegTabsSettings[CurrentTab].CheckBoxes[value].IsCheckUpdatedExcl ||
                                    fileRegTabsSettings[CurrentTab].IsCheckDeletedExcl != fileRegTabsSettings[CurrentTab].CheckBoxes[value].IsCheckDeletedExcl;

                fileRegTabsSettings[CurrentTab].ViewType = value;

                // Entering list view rebuilds the filter check boxes from the Extension header
                // over the file list items, or from the Type header over the registry list items.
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

                // Visibility is recomputed only for the sides whose flags differ, and only in the
                // current tab's tree. SetVisibility(true, true, false) means inclusion flags,
                // files only. When both sides differ, both calls run.
                if (isChangedIncl || isChangedExcl)
                {
                    switch (CurrentTab)
                    {
                        case CreateMsiTabs.File:
                            if (isChangedIncl)
                            {
                                SetVisibility(true, true, false);
                            }

                            if (isChangedExcl)
                            {
                                SetVisibility(false, true, false);
                            }
                            break;
                        case CreateMsiTabs.Registry:
                            if (isChangedIncl)
                            {
                                SetVisibility(true, false, true);
                            }

                            if (isChangedExcl)
                            {
                                SetVisibility(false, false, true);
                            }
                            break;
                    }

                    // All six flag properties are announced so the bindings re-read the values for
                    // the new view kind.
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCheckCreatedIncl"));
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCheckUpdatedIncl"));
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCheckDeletedIncl"));

                    OnPropertyChanged(new PropertyChangedEventArgs("IsCheckCreatedExcl"));
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCheckUpdatedExcl"));
                    OnPropertyChanged(new PropertyChangedEventArgs("IsCheckDeletedExcl"));
                }

                // Announced on every real view change, whether or not any flags differed.
                OnPropertyChanged(new PropertyChangedEventArgs("IsCheckExcludeVisibility"));
            }
        }

        /// <summary>
        /// Reapplies inclusion visibility to just the registry branches named in paths; paths not
        /// found in the tree are skipped. The fourth argument is null, the same value SetVisibility
        /// passes when no side is chosen. It then resets both registry list filters and recounts.
        /// The filters cast every item to TreeViewItemShortNew, so the views must hold only that
        /// type.
        /// </summary>
        public void UpdateVisibilityForRegistryTab(string[] paths)
        {
            foreach (var path in paths)
            {
                var branch = FindItemInTreeByPath(path, TvItemsRegistry);
                if (branch != null)
                {
                    branch.TreeViewItemShortNewVisible(IsCheckCreatedIncl, IsCheckUpdatedIncl, IsCheckDeletedIncl,
                        default(bool?));
                }
            }

            SetCheckBoxesForFilter(HeadersRegistry[HeaderType.Type], LvItemsRegistry);

            LvInclRegistryView.Filter = o => ((TreeViewItemShortNew) o).IsVisibleIncl;
            LvInclRegistryView.Refresh();

            LvExclRegistryView.Filter = o => ((TreeViewItemShortNew) o).IsVisibleExcl;
            LvExclRegistryView.Refresh();

            UpdateRegistryInfo();
        }

        /// <summary>
        /// Depth-first recursion: it sets the key, then each of its values, then recurses into each
        /// subkey. A key with two values and one subkey holding one value gets five flags set. A
        /// null SubKeys stops the descent, but Values is always iterated. Recursion depth equals
        /// the depth of the key tree.
        /// </summary>
        public void InclExclForKeyAndAllSubKeys(TRegKey key, bool incl)
        {
            key.IsIncluded = incl;

            foreach (var value in key.Values)
            {
                value.IsIncluded = incl;
            }

            if (key.SubKeys == null)
                return;

            foreach (var value in key.SubKeys)
            {
                InclExclForKeyAndAllSubKeys(value, incl);
            }
        }

        /// <summary>
        /// Recounts included and excluded files from diffModel. Assigning through the properties
        /// raises their notifications.
        /// </summary>
        public void UpdateFileInfo()
        {
            InclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Inclusion);
            ExclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Exclusion);
        }

        /// <summary>
        /// Registry counterpart of UpdateFileInfo.
        /// </summary>
        public void UpdateRegistryInfo()
        {
            InclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo(IncExcl.Inclusion);
            ExclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo(IncExcl.Exclusion);
        }

        #region Sorting via Headers

        /// <summary>
        /// sortProperty and sortOrder are single fields shared by both tabs. Clicking the same
        /// property again flips the direction; any other property starts Ascending. For example:
        /// Name gives Ascending, Name again gives Descending, Name again gives Ascending, then Size
        /// gives Ascending. The same toggle applies after a tab switch when the property name
        /// matches.
        /// </summary>
        public void Sort(string sortBy, string headerType)
        {
            sortOrder = sortProperty == sortBy
                ? sortOrder == ListSortDirection.Descending ? ListSortDirection.Ascending : ListSortDirection.Descending
                : ListSortDirection.Ascending;
            sortProperty = sortBy;

            HeaderType type;

            switch (CurrentTab)
            {
                case CreateMsiTabs.File:
                    // Only the header whose type matches gets an Up or Down arrow; every other
                    // header is reset to None. If the header type does not parse, the arrows keep
                    // their old state.
                    if (Enum.TryParse(headerType, out type))
                    {
                        foreach (var item in Headers)
                        {
                            if (item.Key == type)
                            {
                                item.Value.SortDirection = sortOrder == ListSortDirection.Descending
                                    ? SortDirectionType.Down
                                    : SortDirectionType.Up;
                            }
                            else
                            {
                                item.Value.SortDirection = SortDirectionType.None;
                            }
                        }
                    }

                    // File
                    var sortDesc = new SortDescription(sortBy, sortOrder);
                    // Clearing first leaves a single sort key. Both the include and exclude views
                    // get the same description, so the two lists stay in the same order.
                    LvInclFileView.SortDescriptions.Clear();
                    LvInclFileView.SortDescriptions.Add(sortDesc);
                    LvInclFileView.Refresh();
                    LvExclFileView.SortDescriptions.Clear();
                    LvExclFileView.SortDescriptions.Add(sortDesc);
                    LvExclFileView.Refresh();
                    break;
                case CreateMsiTabs.Registry:
                    if (Enum.TryParse(headerType, out type))
                    {
                        foreach (var item in HeadersRegistry)
                        {
                            if (item.Key == type)
                            {
                                item.Value.SortDirection = sortOrder == ListSortDirection.Descending
                                    ? SortDirectionType.Down
                                    : SortDirectionType.Up;
                            }
                            else
                            {
                                item.Value.SortDirection = SortDirectionType.None;
                            }
                        }
                    }
                    //Registry
                    var sortDescReg = new SortDescription(sortBy, sortOrder);
                    // Registry views are sorted the same way as the file views above.
                    LvInclRegistryView.SortDescriptions.Clear();
                    LvInclRegistryView.SortDescriptions.Add(sortDescReg);
                    LvInclRegistryView.Refresh();
                    LvExclRegistryView.SortDescriptions.Clear();
                    LvExclRegistryView.SortDescriptions.Add(sortDescReg);
                    LvExclRegistryView.Refresh();
                    break;
            }
        }

        /// <summary>
        /// isIncl true uses the inclusion flags, false uses the exclusion flags, and null uses the
        /// inclusion flags but refreshes both views. isIncl is also passed on to each root.
        /// SetVisibility(false, true, false) applies the exclusion flags to the file roots and
        /// refreshes only LvExclFileView. A call with no arguments covers both trees and all four
        /// views.
        /// </summary>
        public void SetVisibility(bool? isIncl = null, bool inFile = true, bool inRegistry = true)
        {
            if (inFile)
            {
                foreach (var item in TvItemsLocalDrives)
                {
                    item.TreeViewItemShortNewVisible(
                        isIncl != null && !(bool) isIncl ? IsCheckCreatedExcl : IsCheckCreatedIncl,
                        isIncl != null && !(bool) isIncl ? IsCheckUpdatedExcl : IsCheckUpdatedIncl,
                        isIncl != null && !(bool) isIncl ? IsCheckDeletedExcl : IsCheckDeletedIncl,
                        isIncl);
                }

                // Refreshes the include view for true or null.
                if (isIncl != null && (bool) isIncl || isIncl == null)
                {
                    LvInclFileView.Refresh();
                }

                // Refreshes the exclude view for false or null.
                if (isIncl != null && !(bool) isIncl || isIncl == null)
                {
                    LvExclFileView.Refresh();
                }
            }

            if (inRegistry)
            {
                foreach (var item in TvItemsRegistry)
                {
                    item.TreeViewItemShortNewVisible(
                        isIncl != null && !(bool) isIncl ? IsCheckCreatedExcl : IsCheckCreatedIncl,
                        isIncl != null && !(bool) isIncl ? IsCheckUpdatedExcl : IsCheckUpdatedIncl,
                        isIncl != null && !(bool) isIncl ? IsCheckDeletedExcl : IsCheckDeletedIncl,
                        isIncl);
                }
                if (isIncl != null && (bool) isIncl || isIncl == null)
                {
                    LvInclRegistryView.Refresh();
                }

                if (isIncl != null && !(bool) isIncl || isIncl == null)
                {
                    LvExclRegistryView.Refresh();
                }
            }
        }
        #endregion

        /// <summary>
        /// Expects args whose NewValue is a bool. The form is reloaded only when it becomes
        /// visible; hiding it does nothing.
        /// </summary>
        public void VisibleChange(DependencyPropertyChangedEventArgs args)
        {
            bool visible = (bool) args.NewValue;
            if (!visible)
                return;

            UpdateCreateMsiNewForm();
        }
        #region Recent projects

        /// <summary>
        /// A null value first clears the items of the current collection, and then the field itself
        /// becomes null.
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
        /// Splits the stored list on ';', keeps only paths that exist as files, then reverses the
        /// order, so "a;b;c" lists c, b, a. The collection is cleared and refilled in place, so
        /// bound views keep the same instance.
        /// </summary>
        public void UpdateRecentProjectsList()
        {
            var list = GeneralConfiguration.LastTenSnaps
                .Split(';')
                .Where(ZetaLongPaths.ZlpIOHelper.FileExists)
                .Select(path => new ZlpFileInfo(path))
                .ToList();
            list.Reverse();

            RecentProjects.Clear();
            RecentProjects.AddRange(list);
        }
        #endregion

        /// <summary>
        /// Removes the header template from every column, then asks func for the direction of path
        /// on lv. The arrow template goes only on the clicked column; a null direction leaves every
        /// header plain. The templates come from application resources by key, and a missing key
        /// gives null through the as cast.
        /// </summary>
        public void ShowSortingArrow(GridViewColumnHeader columnHeader, System.Windows.Controls.ListView lv, string path, Func<string, System.Windows.Controls.ListView, ListSortDirection?> func)
        {
            GridView gridView = lv.View as GridView;
            if (gridView != null)
            {
                foreach (var column in gridView.Columns)
                {
                    column.HeaderTemplate = null;
                }

                var v = func(path, lv);
                if (v == ListSortDirection.Ascending)
                {
                    columnHeader.Column.HeaderTemplate = Application.Current.Resources["HeaderTemplateArrowUp"] as DataTemplate;        
                }
                else if (v == ListSortDirection.Descending)
                {
                    columnHeader.Column.HeaderTemplate = Application.Current.Resources["HeaderTemplateArrowDown"] as DataTemplate ;
                }
            }
        }

        #region [Private Methods]

        /// <summary>
        /// IsAlwaysExcludeButtonPressed is true only across the first Refresh, so the menu is
        /// rebuilt in that mode before it opens. Setting IsOpen does not wait for the menu to
        /// close, so the flag is reset and the menu refreshed again right after opening. Anything
        /// other than a Button is ignored.
        /// </summary>
        private void PressAlwaysExcludeButton(object args)
        {
            Button button = args as Button;

            if (button == null)
            {
                return;
            }

            IsAlwaysExcludeButtonPressed = true;
            ContextMenuWrapper.Refresh();

            ContextMenu cm = button.ContextMenu;
            cm.PlacementTarget = button;
            cm.IsOpen = true;

            IsAlwaysExcludeButtonPressed = false;
            ContextMenuWrapper.Refresh();
        }

        #endregion
    }
}
