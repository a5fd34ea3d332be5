/*
 * Lets the user move file and registry items between the included and excluded panes, and imports
 * files, folders and .reg files into the diff model. Excl and Incl collect the target items and
 * pass each through SetInclExcl. SetInclExcl moves the tree selection to a neighbour, flips the
 * state down the subtree, recomputes visibility and keeps the header filter counts in step. The
 * commands then rebuild the include/exclude summaries, filter the list again and select a
 * neighbour in list view. The import commands add nodes to diffModel and then rebuild the tree
 * items, list items, collection views and filter headers from the model, so the view collections
 * are replaced, not patched. The focus handlers set one of three focus flags, clear the other two,
 * and refresh the context menu.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using MSIGeneratorWPF.BAL.Controls;

using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs;
// Exclude TNode from name conflict with TFSUtils.TNode
using TNode = BusinessLayer.TreeProcessing.ImportExport.TNode; 

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public partial class CreateMSIWrapper_v3_0 : BasicWrapper
    {        
        /// <summary>
        /// Before the state changes, a sibling is chosen to take the selection so focus does not
        /// vanish with the item. The fallback order is: the nearest later sibling of the same
        /// ItemType visible in the item's current pane, then the nearest earlier one (LastOrDefault
        /// among lower indexes), then the same two searches ignoring type when ViewType is
        /// ListView. For example, with children [dirA, fileB, fileC], excluding included fileB
        /// selects fileC if it is visible as included; dirA can only be picked by the type-free
        /// searches.
        /// </summary>
        private void SetInclExcl(TreeViewItemShortNew item, bool isIncluded)
        {
            // Runs only in tree mode and for items with a parent; root items change state without
            // any selection move.
            if (item.Parent != null && TreeViewIsChecked)
            {
                int itemIndex = item.Parent.Children.IndexOf(item);

                TreeViewItemShortNew newItem =
                    item.Parent.Children.FirstOrDefault(
                        element =>
                        {
                            if (item.DiffFileNode.ItemType == element.DiffFileNode.ItemType)
                            {
                                // item.IsIncluded is still the old value here, so "visible in the
                                // item's pane" means the pane the item is about to leave.
                                if ((item.IsIncluded && element.IsVisibleIncl) ||
                                    (!item.IsIncluded && element.IsVisibleExcl))
                                {
                                    return element.Parent.Children.IndexOf(element) > itemIndex;
                                }
                            }
                            return false;

                        }) ??
                    item.Parent.Children.LastOrDefault(
                        element =>
                        {
                            if (item.DiffFileNode.ItemType == element.DiffFileNode.ItemType)
                            {
                                if ((item.IsIncluded && element.IsVisibleIncl) ||
                                    (!item.IsIncluded && element.IsVisibleExcl))
                                {
                                    return element.Parent.Children.IndexOf(element) < itemIndex;
                                }
                            }
                            return false;

                        }) ??
                    item.Parent.Children.FirstOrDefault(
                        element =>
                        {
                            if (ViewType == ViewKind.ListView)
                            {
                                if ((item.IsIncluded && element.IsVisibleIncl) ||
                                    (!item.IsIncluded && element.IsVisibleExcl))
                                {
                                    return element.Parent.Children.IndexOf(element) > itemIndex;
                                }
                            }
                            return false;

                        }) ??
                    item.Parent.Children.LastOrDefault(
                        element =>
                        {
                            if (ViewType == ViewKind.ListView)
                            {
                                if ((item.IsIncluded && element.IsVisibleIncl) ||
                                    (!item.IsIncluded && element.IsVisibleExcl))
                                {
                                    return element.Parent.Children.IndexOf(element) < itemIndex;
                                }
                            }
                            return false;

                        });

               if (newItem != null)
                {
                    newItem.IsSelected = true;
                }
            }
            // The state is set first and then pushed to every child, so excluding a directory also
            // excludes its contents.
            item.IsIncluded = isIncluded;
            item.SetInclOrExclForChild(item.IsIncluded);

            // Visibility is recomputed from the created/updated/deleted checkboxes of the included
            // pane; UpdateHeader below depends on this result to tell which pane the item now sits
            // in.
            item.TreeViewItemShortNewVisible(IsCheckCreatedIncl, IsCheckUpdatedIncl, IsCheckDeletedIncl);
            // The item has just left its pane, so it is deselected; the sibling chosen above keeps
            // the selection.
            item.IsSelected = false;

            // Reset checkboxes visibility
            if (fileRegTabsSettings[CurrentTab].ViewType == ViewKind.ListView)
                UpdateCheckBoxVisibilityForFiltering(item);

            // Inclusion changes can alter what a shortcut reports as checked, so every shortcut's
            // binding is told to re-read IsChecked.
            UpdateIsCheckedForShortcut();
        }   

        /// <summary>
        /// Raises a change notification only; no shortcut value is changed here.
        /// </summary>
        private void UpdateIsCheckedForShortcut()
        { 
            foreach (ShortcutItem item in ShortcutTabWrapper.ShortcutList)
            {
                item.OnPropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// Excludes the selection. With several items selected, it acts only on
        /// TreeViewItemShortNew entries now visible in the included pane, so items already excluded
        /// are skipped.
        /// </summary>
        void Excl(object args)
        {
            if (SelectedItems != null && SelectedItems.Count > 1)
            {
                // The list is materialized before the loop because SetInclExcl changes selection
                // and visibility, which could disturb SelectedItems while it is being enumerated.
                List<TreeViewItemShortNew> itemsList =
                    SelectedItems.Cast<object>().Select(
                        seleItem => new { t = seleItem, TreeViewItemShortNew = seleItem as TreeViewItemShortNew })
                        .Where(d => d.TreeViewItemShortNew != null && d.TreeViewItemShortNew.IsVisibleIncl).Select(
                            d => d.TreeViewItemShortNew).ToList();


                foreach (TreeViewItemShortNew item in itemsList)
                {
                    SetInclExcl(item, false);
                }
            }
            else
            {
                // The single-item path handles one item and asks for confirmation before excluding
                // a directory that holds the install directory.
                TreeViewItemShortNew item = selectedItem;
                if (item == null)
                    return;

                // Exclude directory that has INSTALLDIR inside
                if (SelectedItem.DiffFileNode is TDirectory && ApplicationWrapper.SelectedInstallDir.StartsWith(item.Key))
                {
                    // The warning text depends on whether MSI or MST/App-V output is checked.
                    // Cancel aborts before any change; any other button goes on with the
                    // exclusion.
                    if (ApplicationWrapper.IsMsiChecked)
                    {
                        var title = Messages.GetText("INSTALLDIR_EXCLUDED_TITLE");
                        var message = string.Format(Messages.GetText("INSTALLDIR_EXCLUDED"),
                            ApplicationWrapper.SelectedInstallDir);
                        var result = MsgBoxWPFWrapper.ShowMessage(title, message);
                        if (result.ButtonClicked == MessageBoxResult.Cancel)
                            return;
                    }
                    else if (ApplicationWrapper.IsMstChecked || ApplicationWrapper.IsAppvChecked)
                    {
                        var title = Messages.GetText("INSTALLDIR_EXCLUDED_TITLE");
                        var message = string.Format(Messages.GetText("INSTALLDIR_EXCLUDED_Other"),
                            ApplicationWrapper.SelectedInstallDir);
                        var result = MsgBoxWPFWrapper.ShowMessage(title, message);
                        if (result.ButtonClicked == MessageBoxResult.Cancel)
                            return;
                    }
                }

                SetInclExcl(item, false);
            }

            // Which summaries are rebuilt depends on the node type of SelectedItem, so after a
            // multi-selection the current SelectedItem decides between file and registry totals.
            if (SelectedItem.DiffFileNode is TFile || SelectedItem.DiffFileNode is TDirectory)
            {
                InclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Include);
                ExclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Exclude);
            }
            
            if (SelectedItem.DiffFileNode is TRegValue || SelectedItem.DiffFileNode is TRegKey)
            {
                InclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo(IncExcl.Include);
                ExclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo(IncExcl.Exclude);
            }
            
            // The filtered list views are refreshed so the moved items appear in their new pane.
            ListViewFiltering(true, true);

            // Runs after filtering, so the visibility flags read when choosing the next list item
            // are current.
            SelectItemAfterInclExclInList();

            // If directory excluded - refresh InstallDir list.
            if (SelectedItem.DiffFileNode is TDirectory)
                ApplicationWrapper.RefreshInstallDirList();
        }               

        /// <summary>
        /// Mirrors Excl: it includes the selection, and with several items selected it acts only on
        /// those visible in the excluded pane. No install-directory warning is needed when
        /// including.
        /// </summary>
        void Incl(object args)
        {            
            if (SelectedItems != null && SelectedItems.Count > 1)
            {
                List<TreeViewItemShortNew> itemsList =
                    SelectedItems.Cast<object>().Select(
                        seleItem => new { t = seleItem, TreeViewItemShortNew = seleItem as TreeViewItemShortNew })
                        .Where(d => d.TreeViewItemShortNew != null && d.TreeViewItemShortNew.IsVisibleExcl).Select(
                            d => d.TreeViewItemShortNew).ToList();
                
                foreach (TreeViewItemShortNew item in itemsList)
                {
                    SetInclExcl(item, true);
                }
            }
            else
            {
                // As in Excl, a null selection returns before the later SelectedItem checks.
                TreeViewItemShortNew item = selectedItem;
                if (item != null)
                {
                   SetInclExcl(item, true);   
                }
                else
                    return;
            }
            
            // Same refresh sequence as Excl; the node type of SelectedItem picks the file or
            // registry summaries.
            if (SelectedItem.DiffFileNode is TFile || SelectedItem.DiffFileNode is TDirectory)
            {
                InclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Include);
                ExclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Exclude);
            }
            
            if (SelectedItem.DiffFileNode is TRegValue || SelectedItem.DiffFileNode is TRegKey)
            {
                InclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo(IncExcl.Include);
                ExclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo(IncExcl.Exclude);
            }
            
            ListViewFiltering(true, true);

            SelectItemAfterInclExclInList(); 

            // If directory included - refresh InstallDir list.
            if (SelectedItem.DiffFileNode is TDirectory)
                ApplicationWrapper.RefreshInstallDirList();
        }
        
        /// <summary>
        /// In list view, selects the nearest item left in the pane the selected item has just left.
        /// After an include it searches excluded-visible items, after an exclude included-visible
        /// ones, first after and then before SelectedItem. For example, with list [a,b,c,d], if b
        /// was just included, c is chosen when excluded-visible; otherwise the last
        /// excluded-visible item before b.
        /// </summary>
        private void SelectItemAfterInclExclInList()
        {
            if (ListViewIsChecked)
            {
                // Every tab other than File is treated as the registry tab.
                ObservableCollection<TreeViewItemShortNew> lvItems = currentTab == CreateMsiTabs.File
                                                                         ? lvItemsLocalDrives
                                                                         : lvItemsRegistry;

                // If SelectedItem is not in the list, IndexOf returns -1, so the forward search
                // scans the whole list and the backward search finds nothing.
                int itemIndex = lvItems.IndexOf(SelectedItem);

                TreeViewItemShortNew newItem = lvItems.FirstOrDefault(
                    el => (SelectedItem.IsIncluded ? el.IsVisibleExcl : el.IsVisibleIncl) &&
                          lvItems.IndexOf(el) > itemIndex) ??
                                               lvItems.LastOrDefault(
                                                   el =>
                                                   (SelectedItem.IsIncluded ? el.IsVisibleExcl : el.IsVisibleIncl) &&
                                                   lvItems.IndexOf(el) < itemIndex);

                if (newItem != null)
                {
                    newItem.IsSelected = true;
                }
            }
        }

        /// <summary>
        /// Update filters property for correct filtering.
        /// </summary>
        private void UpdateHeader(Header header, TreeViewItemShortNew item)
        {
            bool isExtension = item.DiffFileNode is TFile;
            bool isType = item.DiffFileNode is TRegValue;

            HeaderCheckBoxWrapper filterAll = header.Filters.FirstOrDefault(el => el.Name.Equals("All"));
            HeaderCheckBoxWrapper filterAllExcl = header.FiltersExcl.FirstOrDefault(el => el.Name.Equals("All"));
            // For nodes that are neither TFile nor TRegValue, both flags are false, so the
            // predicate never matches and the filter stays null.
            HeaderCheckBoxWrapper filter = header.Filters.FirstOrDefault(el => !isExtension ? isType && el.Name.Equals(item.RegType.ToString()) : el.Name.Equals(item.FileExtension));
            HeaderCheckBoxWrapper filterExcl = header.FiltersExcl.FirstOrDefault(el => !isExtension ? isType && el.Name.Equals(item.RegType.ToString()) : el.Name.Equals(item.FileExtension));

            // This branch is entered when the item became visible as included; at most one of the
            // two branches applies in a given call.
            if (item.IsVisibleIncl)
            {
                filter.IsVisible = true;
                filter.Count++;
                filterExcl.Count--;

                // A property change is raised only when a count reaches zero and the checkbox is
                // hidden, so the header refreshes its list of filter entries.
                if (filterExcl.Count == 0)
                {
                    filterExcl.IsVisible = false;
                    if (isExtension) Headers[HeaderType.Extension].OnPropertyChanged(new PropertyChangedEventArgs("FiltersExcl"));
                    if (isType) HeadersRegistry[HeaderType.Type].OnPropertyChanged(new PropertyChangedEventArgs("FiltersExcl"));
                }

                filterAll.Count++;
                filterAllExcl.Count--;
            }
            // If the item is hidden in both panes by the created/updated/deleted filters, neither
            // branch runs and no counts change.
            if (item.IsVisibleExcl)
            {
                filterExcl.IsVisible = true;
                filterExcl.Count++;
                filter.Count--;
                
                if (filter.Count == 0)
                {
                    filter.IsVisible = false;
                    if (isExtension) Headers[HeaderType.Extension].OnPropertyChanged(new PropertyChangedEventArgs("Filters"));
                    if (isType) HeadersRegistry[HeaderType.Type].OnPropertyChanged(new PropertyChangedEventArgs("Filters"));
                }
                
                filterAllExcl.Count++;
                filterAll.Count--;
            }
        }

        /// <summary>
        /// Refresh is license valid or not.
        /// </summary>
        public void RefreshLicense()
        {
            IsRegistered = BusinessLayer.Configurations.CurrentConfiguration.IsLicensed;
        }


        /// <summary>
        /// Update checkboxes visibility for filtering.
        /// It used when Included status is changed for current element.
        /// </summary>
        /// <param name="item">Item - element for which checbox visibility will change.</param>
        public void UpdateCheckBoxVisibilityForFiltering(TreeViewItemShortNew item)
        {            
            // Files update the extension header and return early. Registry values update the type
            // header. Directories and registry keys leave every header as it is.
            var currentFile = item.DiffFileNode as TFile;
            if (currentFile != null)
            {                
                UpdateHeader(Headers[HeaderType.Extension], item);
                return;
            }

            var currentValue = item.DiffFileNode as TRegValue;
            if (currentValue != null)
            {                
                UpdateHeader(HeadersRegistry[HeaderType.Type], item);
            }
        }

        /// <summary>
        /// In tree mode, keyboard focus moves to the selected item's container first. Then the
        /// flags are set so that only the included tree counts as focused.
        /// </summary>
        void GetInclTreeViewFocus(object args)
        {
            if (TreeViewIsChecked)
            {
                SetFocusOnItem(args);
            }
            InclTreeViewIsFocused = true;
            ExclTreeViewIsFocused = false;
            TreeListIsFocused = false;
            // The context menu is refreshed after the flags change, so its commands match the
            // focused pane.
            ContextMenuWrapper.Refresh();
        }

        void GetExclTreeViewFocus(object args)
        {
            if (TreeViewIsChecked)
            {
                SetFocusOnItem(args);
            }
            ExclTreeViewIsFocused = true;
            InclTreeViewIsFocused = false;
            TreeListIsFocused = false;
            ContextMenuWrapper.Refresh();
        }

        /// <summary>
        /// Always forwards args, because SetFocusOnItem works out from the control type whether it
        /// is a tree or a list.
        /// </summary>
        void GetTreeListFocus(object args)
        {
            SetFocusOnItem(args);
            TreeListIsFocused = true;
            ExclTreeViewIsFocused = false;
            InclTreeViewIsFocused = false;
            ContextMenuWrapper.Refresh();
        }

        /// <summary>
        /// args is the control passed by the command. For a TreeView, the nearest enabled container
        /// of SelectedItem is focused. For a ListView, focus moves only when exactly one item is
        /// selected. Other argument types do nothing.
        /// </summary>
        private void SetFocusOnItem(object args)
        {            
            if (args != null)
            {
                // Tree
                var treeView = args as TreeView;
                if (treeView != null)
                {                                        
                    var item = GetNearestEnabledContainerFromItem(treeView, SelectedItem);
                    if (item != null)
                    {
                        item.Focus();                       
                    }

                    return;
                }

                // List
                var listView = args as ListView;
                if (listView != null)
                {                    
                    if (SelectedItem != null && (SelectedItems == null || (SelectedItems != null && SelectedItems.Count == 1)))
                    {
                        // ContainerFromItem gives null when the row has no generated container,
                        // for example when it is scrolled out of a virtualized list; in that case
                        // focus stays where it is.
                        var item = listView.ItemContainerGenerator.ContainerFromItem(SelectedItem) as ListViewItem;
                        if (item != null)
                        {
                            item.Focus();
                        }
                    }
                }
            }
        }               

        #region Import files/folder

        /// <summary>
        /// Adds files picked by the user to a directory of the local drives model.
        /// TDirectory.OverwriteReset runs at the start of each call, before the target is checked.
        /// The target must be a directory branch.
        /// </summary>
        private void ImportFiles(object args)
        {
            TDirectory.OverwriteReset();

            if (SelectedBranch == null || SelectedBranch.DiffFileNode.ItemType != TNode.NodeType.Directory)
                return;

            var currentNode = SelectedBranch.DiffFileNode as TDirectory;

            if (currentNode == null)
                return;

            // Target dir path
            TDirectory currentDir = currentNode; // base folder
            // In list view there is no tree branch to aim at, so the user picks a target from a
            // list of folder paths, with the selected branch's path as the default. Any result
            // other than OK cancels the import.
            if (ListViewIsChecked)
            {
                var paths = CreateListOfFolderPaths(SelectedItem);
                if (paths == null)
                    return;
               
                MsgBoxWPFWrapper.Result res = MsgBoxWPFWrapper.ShowMessage("Select Folder",
                                                                           Messages.GetText("SELECT_FOLDER_FOR_FILE"),
                                                                           false, true, null, null, null, null, paths, currentNode.FullPath, null, null);
                if (res.ButtonClicked == MessageBoxResult.OK)
                    currentDir = diffModel.LocalDrives.FindDirectoryByPath(res.Text);
                else
                {
                    return;
                }
            }

            // DereferenceLinks is false, so picking a shortcut adds the .lnk file itself, not its
            // target.
            var fileDialog = new Microsoft.Win32.OpenFileDialog
                                 {
                                     Multiselect = true,
                                     Title = Messages.GetText("ADD_FILE_TO") + currentDir.FullPath,
                                     DereferenceLinks = false,
                                     CheckPathExists = true,
                                     CheckFileExists = true,           
                                     ValidateNames = true                                    
                                 };
            
            // The dialog result is not checked; a cancelled dialog leaves FileNames empty, and the
            // next check stops on that.
            fileDialog.ShowDialog();

            if (fileDialog.FileNames == null || fileDialog.FileNames.Length == 0)
                return;

            foreach (string fileName in fileDialog.FileNames)
            {                
                // Each name is checked through ZetaLongPaths, which handles paths beyond the
                // classic length limit, and only existing files are added.
                if (new ZetaLongPaths.ZlpFileInfo(fileName).Exists)
                {
                    currentDir.AddFile(new TFile(fileName, currentDir));
                }
            }                       

            UpdateLocalDrivesAfterAddFiles();

            // After the rebuild, the target directory is found by path in the new tree items, then
            // expanded and selected.
            var item = FindItemInTreeByPath(currentDir.FullPath, TvItemsLocalDrives);
            if (item != null)
            {
                item.IsExpanded = true;
                item.IsSelected = true;
            }
        }

        /// <summary>
        /// Rebuilds the whole local drives presentation from the model. The order matters: the list
        /// items come from the tree items, the collection views must be read again after each
        /// Source is set, and the filter header is built from the new list before filtering. Only
        /// the included file summary is recomputed here.
        /// </summary>
        public void UpdateLocalDrivesAfterAddFiles()
        {
            // Build TreeView
            TvItemsLocalDrives = GetFileTreeViewItemsFromModel(diffModel.LocalDrives.Drives);
            // Generate Local Files List View items
            LvItemsLocalDrives = GetFileListViewItemsFromTree(TvItemsLocalDrives);

            // Called with both values of the first argument, once per pane.
            SetVisibility(true, true);
            SetVisibility(false, true);

            // Set List for Filter controls
            LvInclFileCVS.Source = LvItemsLocalDrives;
            LvExclFileCVS.Source = LvItemsLocalDrives;
            LvInclFileView = LvInclFileCVS.View;
            LvExclFileView = LvExclFileCVS.View;

            // And create Filter Header for Included lists
            SetCheckBoxesForFilter(Headers[HeaderType.Extension], LvItemsLocalDrives);
            ListViewFiltering(true, false);

            // Get Number of Included File by Extension and size
            InclFileInfo = diffModel.LocalDrives.FilesInfo(IncExcl.Include);
        }

        /// <summary>
        /// Adds a folder picked by the user under the target directory, chosen as in ImportFiles.
        /// The picked path becomes a new TDirectory child of currentDir.
        /// </summary>
        private void ImportFolder(object args)
        {            
            TDirectory.OverwriteReset();

            if (SelectedBranch == null || SelectedBranch.DiffFileNode.ItemType != TNode.NodeType.Directory)
                return;

            var currentNode = SelectedBranch.DiffFileNode as TDirectory;

            if (currentNode == null)
                return;

            // Target dir path
            TDirectory currentDir = currentNode; // base folder
            if (ListViewIsChecked)
            {                
                var paths = CreateListOfFolderPaths(SelectedItem);
                if (paths == null)
                    return;
                MsgBoxWPFWrapper.Result res = MsgBoxWPFWrapper.ShowMessage("Select Folder",
                                                                           Messages.GetText("SELECT_FOLDER_FOR_FOLDER"),
                                                                           false, true, null, null, null, null, paths, currentNode.FullPath, null, null);
                if (res.ButtonClicked == MessageBoxResult.OK)
                    currentDir = diffModel.LocalDrives.FindDirectoryByPath(res.Text);
                else
                {
                    return;
                }
            }

            var folderDialog = new System.Windows.Forms.FolderBrowserDialog
                                   {
                                       RootFolder = Environment.SpecialFolder.MyComputer,
                                       Description = Messages.GetText("ADD_FOLDER_TO") + currentDir.FullPath,                                                                     
                                       ShowNewFolderButton = false                                       
                                   };

            // Any result other than OK cancels without changing the model.
            if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            string useFolderName = folderDialog.SelectedPath;

            var matchesNearestFolders = new TDirectory(useFolderName,currentDir);
            currentDir.AddDirectory(matchesNearestFolders);
            
            UpdateLocalDrivesAfterAddFiles();
            
            // The new folder is found by its model FullPath in the rebuilt tree; its parent is
            // expanded so the folder is visible when selected.
            TreeViewItemShortNew item = FindItemInTreeByPath(matchesNearestFolders.FullPath, TvItemsLocalDrives);
            if (item != null)
            {
                if (item.Parent!=null)
                    item.Parent.IsExpanded = true;
                item.IsSelected = true;
            }
            // A newly added folder can become an install directory candidate, so that list is
            // rebuilt.
            ApplicationWrapper.RefreshInstallDirList();
        }

        #endregion

        /// <summary>
        /// Imports one .reg file. It is parsed into a fresh TRegistry first, so a parse failure
        /// shows the error text and returns before diffModel is touched. On success each root key
        /// is merged into diffModel.Registry, and the registry tree, list, views and type header
        /// are rebuilt in the same order as for local drives.
        /// </summary>
        private void ImportRegistry(object args)
        {
            var registryDialog = new Microsoft.Win32.OpenFileDialog                                    
            {
                Multiselect = false,
                DereferenceLinks = false,
                CheckPathExists = true,
                CheckFileExists = true,  
                ValidateNames = true,                                
                Filter = Messages.GetText("REGISTRY_FILES") + @"|*.reg"
            };

            // The dialog result is not checked; a cancelled dialog leaves FileName empty, and the
            // test below catches that.
            registryDialog.ShowDialog();

            if (registryDialog.FileName != String.Empty)
            {
                // TRegKey.OverwriteReset runs before parsing, once per imported file.
                TRegKey.OverwriteReset();

                var registry = new TRegistry();
                try
                {
                    registry.ImportRegFile(registryDialog.FileName);
                }
                catch(Exception ex)
                {
                   MsgBoxWPFWrapper.ShowMessage(Messages.GetText("IMPORT_REGISTRY_FAIL"), string.Format(Messages.GetText("IMPORT_REGISTRY_FAIL_MESSAGE"), ex.Message), false, false);
                    return;
                }
                

                // AddKey is called once per root key, so the keys in the file are merged into the
                // existing registry model.
                foreach (TRegKey rootKey in registry.RootKeys)
                {
                    diffModel.Registry.AddKey(rootKey);
                }
                // Build TreeView
                TvItemsRegistry = GetRegistryTreeViewItemsFromModel(diffModel.Registry.RootKeys);
                // Generate Registry List View items
                LvItemsRegistry = GetRegistryListViewItemsFromModel(TvItemsRegistry);

                SetVisibility(true, false, true);
                SetVisibility(false, false, true);

                // Set List for Filter controls
                LvInclRegistryCVS.Source = LvItemsRegistry;
                LvExclRegistryCVS.Source = LvItemsRegistry;
                LvInclRegistryView = LvInclRegistryCVS.View;
                LvExclRegistryView = LvExclRegistryCVS.View;

                // And create Filter Header for Included lists
                SetCheckBoxesForFilter(HeadersRegistry[HeaderType.Type], LvItemsRegistry);
                ListViewFiltering(true, false);

                // Get Number of Included Keys (regKey and regValue) and Values by type
                InclRegistryValueInfo = diffModel.Registry.RegistryValuesInfo(IncExcl.Include);

            }
        }
        
        /// <summary>
        /// Search TreeViewItemShortNew element in tree by FullPath
        /// </summary>
        /// <returns>Required TreeViewItemShortNew item</returns>
        public TreeViewItemShortNew FindItemInTreeByPath(string path, IEnumerable<TreeViewItemShortNew> itemsList)
        {
            // Split path by first delimiter
            string[] pathParts = path.Split(new[] { '\\' }, 2);            

            // Splits the path at the first backslash, matches the head against Name at this level
            // and recurses into the children with the rest. For example, "C:\Data\x.txt" matches
            // "C:", then "Data", then "x.txt". A trailing backslash, as in "C:\", leaves an empty
            // last part; the recursion finds nothing, and "C:" is returned.
            TreeViewItemShortNew currentItem = itemsList.FirstOrDefault(item => item.Name == pathParts[0]);
            if (currentItem != null && currentItem.Children != null && pathParts.Length==2)
            {
                // When a deeper part is missing, the deepest matched ancestor is returned instead
                // of null, so callers may get a parent of the requested path.
                return FindItemInTreeByPath(pathParts[1], currentItem.Children) ?? currentItem;
            }

            return currentItem;
        }

        /// <summary>
        /// Generate list of item path from root to current item
        /// </summary>        
        private IEnumerable<string> CreateListOfFolderPaths(TreeViewItemShortNew currentItem)
        {
            // Exit if nothing for checking was found
            if (currentItem == null)
                return null;

            // Offers every directory not explicitly excluded. A directory whose Included value is
            // anything but Exclude is listed.
            var ret = diffModel.LocalDrives.GetAllDirectoriesPaths(dir => dir.Included != IncExcl.Exclude).ToList();

            // Add parents up to the first included one
            TreeViewItemShortNew parentElement = currentItem.Parent;

            // Also adds the paths of the current item's ancestors up to, but not including, the
            // first included one, so excluded parents of the selection can still be chosen as
            // targets.
            for (TreeViewItemShortNew pathElement = parentElement; pathElement != null; pathElement = pathElement.Parent)
            {
                if (pathElement.IsIncluded)
                    break;
                else
                {
                    ret.Add(pathElement.DiffFileNode.FullPath);
                }                
            }                    

            // Sorted with the default string comparer, so the folder picker lists paths
            // alphabetically.
            ret.Sort();

            return ret;
        }

                

    }
    
}
