/*
 * Rebuilds a WPF context menu for the create-MSI trees each time GetMenuItems runs. Entries are
 * chosen from the state of the shared CreateMSIWrapper: which include or exclude tree has focus,
 * whether always-exclude mode is pressed, which view is checked, the current tab and the selected
 * node's type. Most entries are MenuItemCM items bound to the wrapper's commands, with their
 * header as the parameter. Directory and registry-key nodes get an App-V submenu of checkable
 * merge and override items, which read and write the node's isolation mode and are enabled only
 * when no ancestor is set to override. Exclusion lists from the configuration wrapper, found
 * through Pools, fill a closing always-exclude submenu.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BusinessLayer;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Enums.AppV;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.BAL.DataModels;
using PACE.Common.MessageBox;
using CreateMsiTabs = MSIGeneratorWPF.BAL.Wrappers.CreateMSIWrapper_v3_0.CreateMsiTabs;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    public class DynamicContextMenuWrapper : BasicWrapper
    {
         /// <summary>
         /// Source of all state the menu is built from. The same instance is handed to every
         /// MenuItemCM created here.
         /// </summary>
         private readonly CreateMSIWrapper wrapper;

        public DynamicContextMenuWrapper(CreateMSIWrapper wrap)
        {
            wrapper = wrap;
        }



        #region Methods


        /// <summary>
        /// Gets the menu items.
        /// </summary>
        /// <param name="menu">The menu.</param>
        public void GetMenuItems(ContextMenu menu)
        {
            // Clearing first lets the same ContextMenu be refilled on every open without stacking
            // old items. With nothing selected the menu stays empty.
            menu.Items.Clear();

            if (wrapper.SelectedItem == null)
                return;
            
            // Include is offered only from the exclude tree and Exclude only from the include
            // tree, and neither while always-exclude mode is pressed.
            if (wrapper.ExclTreeViewIsFocused && wrapper.IsAlwaysExcludeButtonPressed == false)
            {
                menu.Items.Add(new MenuItemCM(Messages.GetText("IncludeBtn"), wrapper.InclCommand, wrapper));
            }

            if (wrapper.InclTreeViewIsFocused && wrapper.IsAlwaysExcludeButtonPressed == false)
            {
                menu.Items.Add(new MenuItemCM(Messages.GetText("ExcludeBtn"), wrapper.ExclCommand, wrapper));
            }

            // Jump and Export depend only on always-exclude mode, not on focus, view or node type.
            if (wrapper.IsAlwaysExcludeButtonPressed == false)
            {
                menu.Items.Add(new MenuItemCM(Messages.GetText("JumpBtn"), wrapper.JumpToCommand, wrapper));
            }

            if (wrapper.IsAlwaysExcludeButtonPressed == false)
            {
                menu.Items.Add(new MenuItemCM(Messages.GetText("ExportBtn"), wrapper.ExportCommand, wrapper));
            }

            // Registry import appears for both registry keys and registry values.
            if (!wrapper.IsAlwaysExcludeButtonPressed
                && (wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.RegValue || wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.RegKey))
            {
                menu.Items.Add(new MenuItemCM(Messages.GetText("ImportRegBtn"), wrapper.ImportRegistryCommand, wrapper));
            }

            #region generating menu item
            // The view condition is: tree view checked with the include tree focused, or tree-list
            // checked with neither tree focused, or list view checked with the include tree
            // focused. Create Drive also needs the File tab, but accepts any node type.
            if (!wrapper.IsAlwaysExcludeButtonPressed &&
                wrapper.CurrentTab == CreateMsiTabs.File &&
                ((wrapper.InclTreeViewIsFocused && wrapper.TreeViewIsChecked) ||
                (wrapper.TreeListIsChecked && !wrapper.InclTreeViewIsFocused && !wrapper.ExclTreeViewIsFocused) ||
                (wrapper.ListViewIsChecked && wrapper.InclTreeViewIsFocused)))
            {
                menu.Items.Add(new MenuItemCM(Messages.GetText("CreateDrv"), wrapper.CreateDriveCommand, wrapper));
            }
            #endregion

            // Uses the same view condition as Create Drive but works on any tab, and only for file
            // or directory nodes.
            if (!wrapper.IsAlwaysExcludeButtonPressed &&
                    ((wrapper.InclTreeViewIsFocused && wrapper.TreeViewIsChecked) ||
                    (wrapper.TreeListIsChecked && !wrapper.InclTreeViewIsFocused && !wrapper.ExclTreeViewIsFocused) ||
                    (wrapper.ListViewIsChecked && wrapper.InclTreeViewIsFocused)))
            {
                if (wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.File || wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Directory)
                {
                    menu.Items.Add(new MenuItemCM(Messages.GetText("CreateFld"), wrapper.CreateFolderCommand, wrapper));
                }
            }

            // Here the tree-list branch only rules out a focused exclude tree. So tree-list
            // checked with the include tree focused qualifies for import, though not for Create
            // Folder.
            if (!wrapper.IsAlwaysExcludeButtonPressed &&
                    ((wrapper.InclTreeViewIsFocused && wrapper.TreeViewIsChecked) ||
                    (wrapper.TreeListIsChecked && !wrapper.ExclTreeViewIsFocused) ||
                    (wrapper.ListViewIsChecked && wrapper.InclTreeViewIsFocused)))
            {
                if (wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Directory || wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.File)
                {
                    menu.Items.Add(new MenuItemCM(Messages.GetText("ImportFld"), wrapper.ImportFolderCommand, wrapper));
                }
            }

            if (!wrapper.IsAlwaysExcludeButtonPressed &&
                    ((wrapper.InclTreeViewIsFocused && wrapper.TreeViewIsChecked) ||
                    (wrapper.TreeListIsChecked && !wrapper.ExclTreeViewIsFocused) ||
                    (wrapper.ListViewIsChecked && wrapper.InclTreeViewIsFocused)))
            {
                if (wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Directory || wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.File)
                {
                    menu.Items.Add(new MenuItemCM(Messages.GetText("ImportFile"), wrapper.ImportFilesCommand, wrapper));
                }
            }

            // Built as a caption item without a command, and added to the menu only if at least
            // one App-V entry lands in it.
            var appVMenu = new MenuItemCM(Messages.GetText("Appv5_ctxAppVMenu"), wrapper);

            // All four App-V blocks share the import view condition. The directory pair needs a
            // directory node and the registry pair a registry-key node, which keeps the casts in
            // the enabling helpers valid.
            if (!wrapper.IsAlwaysExcludeButtonPressed &&
                    ((wrapper.InclTreeViewIsFocused && wrapper.TreeViewIsChecked) ||
                    (wrapper.TreeListIsChecked && !wrapper.ExclTreeViewIsFocused) ||
                    (wrapper.ListViewIsChecked && wrapper.InclTreeViewIsFocused)) &&
                    wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Directory)
            {
                var overrideDirectoryAppv = new MenuItemCM(Messages.GetText("Appv5_ctxMenuItemOverrideDirectory"), wrapper)
                {
                    IsCheckable = true
                };

                // IsChecked is set from the node's current mode before the handler is attached, so
                // showing an already checked item neither raises the confirmation nor rewrites the
                // mode.
                overrideDirectoryAppv.IsChecked = overrideDirectoryAppv.IsOverrideDirectory;
                // Only Checked is handled, so unchecking an item leaves the node's mode unchanged.
                overrideDirectoryAppv.Checked += overrideDirectoryAppv.OwerrideDirChecked;
                
                // Disabled when any ancestor directory is in override mode.
                this.SetDirectoryAppIsolationModeEnabled(overrideDirectoryAppv);

                appVMenu.Items.Add(overrideDirectoryAppv);
            }

            if (!wrapper.IsAlwaysExcludeButtonPressed &&
                    ((wrapper.InclTreeViewIsFocused && wrapper.TreeViewIsChecked) ||
                    (wrapper.TreeListIsChecked && !wrapper.ExclTreeViewIsFocused) ||
                    (wrapper.ListViewIsChecked && wrapper.InclTreeViewIsFocused)) &&
                     wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Directory)
            {
                var mergeDirectoryAppv = new MenuItemCM(Messages.GetText("Appv5_ctxMenuItemMergeDirectory"), wrapper)
                {
                    IsCheckable = true
                };

                mergeDirectoryAppv.IsChecked = mergeDirectoryAppv.IsMergeDirectory;
                mergeDirectoryAppv.Checked += mergeDirectoryAppv.MergeDirChecked;
                
                this.SetDirectoryAppIsolationModeEnabled(mergeDirectoryAppv);

                appVMenu.Items.Add(mergeDirectoryAppv);
            }

            if (!wrapper.IsAlwaysExcludeButtonPressed &&
                    ((wrapper.InclTreeViewIsFocused && wrapper.TreeViewIsChecked) ||
                    (wrapper.TreeListIsChecked && !wrapper.ExclTreeViewIsFocused) ||
                    (wrapper.ListViewIsChecked && wrapper.InclTreeViewIsFocused)) &&
                    wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.RegKey)
            {
                var overrideRegistryAppv = new MenuItemCM(Messages.GetText("Appv5_ctxMenuItemOverrideReg"), wrapper)
                {
                    IsCheckable = true
                };

                overrideRegistryAppv.IsChecked = overrideRegistryAppv.IsOverrideRegistry;
                overrideRegistryAppv.Checked += overrideRegistryAppv.OwerrideRegChecked;

                // Disabled when any ancestor key is in override mode.
                this.SetRegistryAppIsolationModeEnabled(overrideRegistryAppv);

                appVMenu.Items.Add(overrideRegistryAppv);
            }

            if (!wrapper.IsAlwaysExcludeButtonPressed &&
                    ((wrapper.InclTreeViewIsFocused && wrapper.TreeViewIsChecked) ||
                    (wrapper.TreeListIsChecked && !wrapper.ExclTreeViewIsFocused) ||
                    (wrapper.ListViewIsChecked && wrapper.InclTreeViewIsFocused)) &&
                    wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.RegKey)
            {
                var mergeRegistryAppv = new MenuItemCM(Messages.GetText("Appv5_ctxMenuItemMergeReg"), wrapper)
                {
                    IsCheckable = true
                };

                mergeRegistryAppv.IsChecked = mergeRegistryAppv.IsMergeRegistry;
                mergeRegistryAppv.Checked += mergeRegistryAppv.MergeRegChecked;
                
                this.SetRegistryAppIsolationModeEnabled(mergeRegistryAppv);

                appVMenu.Items.Add(mergeRegistryAppv);
            }



            // The App-V submenu is framed by separators above and below. FindResource throws if
            // CommonSeparatorStyle cannot be resolved.
            if (appVMenu.Items.Count > 0)
            {
                Separator itemSeparator = new Separator();
                itemSeparator.Style = (Style)itemSeparator.FindResource("CommonSeparatorStyle");
                menu.Items.Add(itemSeparator);

                menu.Items.Add(appVMenu);

                itemSeparator = new Separator();
                itemSeparator.Style = (Style)itemSeparator.FindResource("CommonSeparatorStyle");
                menu.Items.Add(itemSeparator);
            }

            // With no configuration wrapper, or no exclusion lists, the always-exclude submenu is
            // left out and the menu ends here.
            var configurationViewModel = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper;
            if (configurationViewModel == null)
                return;

            if (configurationViewModel.ConfigModel.ExcLists.Count == 0)
                return;

            // Unlike the entries above, this submenu ignores always-exclude mode, focus and view,
            // and depends only on the File or Registry tab.
            if (wrapper.CurrentTab == CreateMsiTabs.File || wrapper.CurrentTab == CreateMsiTabs.Registry)
            {
                MenuItemCM details = new MenuItemCM(Messages.GetText("AlwaysExcludeBtn"), wrapper);
                foreach (var excList in configurationViewModel.ConfigModel.ExcLists)
                {
                    // The command constructor sets CommandParameter to the header, so
                    // AddToExclusionListCommand receives the list's name.
                    var itemCm = new MenuItemCM(excList.Name, wrapper.AddToExclusionListCommand, wrapper);
                    details.Items.Add(itemCm);
                }
                menu.Items.Add(details);
            }
        }

        /// <summary>
        /// Sets Override and Merge menu items for registry as enabled or disabled.
        /// </summary>
        /// <param name="appVMenu">The AppV menu item.</param>
        private void SetRegistryAppIsolationModeEnabled(MenuItemCM appVMenu)
        {
            // Callers add these items only for RegKey nodes, so the cast holds.
            var selecterNode = (TRegKey)this.wrapper.SelectedItem.DiffFileNode;

            appVMenu.IsEnabled = this.GetAppvRegistryIsolationMenuItemEnabled(selecterNode);
        }

        /// <summary>
        /// Sets Override and Merge menu items for directories as enabled or disabled.
        /// </summary>
        /// <param name="appVMenu">The AppV menu item.</param>
        private void SetDirectoryAppIsolationModeEnabled(MenuItemCM appVMenu)
        {
            // Callers add these items only for Directory nodes, so the cast holds.
            var selecterNode = (TDirectory)this.wrapper.SelectedItem.DiffFileNode;

            appVMenu.IsEnabled = this.GetAppvDirectoryIsolationMenuItemEnabled(selecterNode);
        }


        /// <summary>
        /// Gets the AppV registry isolation menu item enabled.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns>Returns <c>true</c> if Override and Merge enabled otherwise <c>false</c>.</returns>
        private bool GetAppvRegistryIsolationMenuItemEnabled(TRegKey node)
        {
            // Walks up the parent chain one key per call: it returns true at the root and false at
            // the first ancestor in override mode. The node's own mode is not checked. For C under
            // B under A, with only A in override, C checks B, then B checks A and returns false.
            if (node.ParentKey == null)
            {
                return true;
            }

            if (node.ParentKey.AppvIsolationMode == AppVIsolationModeEnum.Override)
            {
                return false;
            }

            return this.GetAppvRegistryIsolationMenuItemEnabled(node.ParentKey);
        }

        /// <summary>
        /// Gets the AppV directory isolation menu item enabled.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns>Returns <c>true</c> if Override and Merge enabled otherwise <c>false</c>.</returns>
        private bool GetAppvDirectoryIsolationMenuItemEnabled(TDirectory node)
        {
            // Same walk as the registry version, over parent directories. A top-level directory is
            // always enabled, whatever its own mode.
            if (node.ParentDirectory == null)
            {
                return true;
            }

            if (node.ParentDirectory.AppvIsolationMode == AppVIsolationModeEnum.Override)
            {
                return false;
            }

            return this.GetAppvDirectoryIsolationMenuItemEnabled(node.ParentDirectory);
        }

        #endregion



        /// <summary>
        ///     Represents a menu item in the context menu.
        /// </summary>
        public class MenuItemCM : MenuItem, INotifyPropertyChanged
        {
            private readonly CreateMSIWrapper wrapper;

            /// <summary>
            /// Initializes a new instance of the <see cref="MenuItemCM" /> class.
            /// </summary>
            /// <param name="header">Item header (for clickable items).</param>
            /// <param name="command">The command (for clickable items).</param>
            /// <param name="wrap">CreateMSIWrapper.</param>
            public MenuItemCM(string header, ICommand command, CreateMSIWrapper wrap)
            {
                // The command is passed the header text as its parameter, which the exclusion-list
                // items rely on.
                IsHeader = false;
                Header = header;
                Command = command;
                CommandParameter = header;
                Visibility = Visibility.Visible;
                this.wrapper = wrap;
                Style = (Style) FindResource("CommonMenuItemStyle");
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="MenuItemCM" /> class.
            /// </summary>
            /// <param name="header">Item header (for caption items).</param>
            /// <param name="wrap">CreateMSIWrapper.</param>
            public MenuItemCM(string header, CreateMSIWrapper wrap)
            {
                // Caption items carry no command and are marked with IsHeader, so they act only as
                // submenu parents.
                IsHeader = true;
                Header = header;
                Visibility = Visibility.Visible;
                this.wrapper = wrap;
                Style = (Style)FindResource("CommonMenuItemStyle");
            }



            public bool IsMergeDirectory
            {
                get
                {
                    // Checks for a selection and the node type before casting, so for any other
                    // node it returns false instead of throwing.
                    return this.wrapper.SelectedItem != null && 
                        this.wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Directory &&
                        ((TDirectory)this.wrapper.SelectedItem.DiffFileNode).AppvIsolationMode == AppVIsolationModeEnum.Merge;
                }
                set
                {
                    // Setting false does not clear the mode but switches it to Override. With no
                    // selection or a non-directory node, the write is skipped.
                    if (this.wrapper.SelectedItem != null &&
                        this.wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Directory)
                    {
                        ((TDirectory)this.wrapper.SelectedItem.DiffFileNode).AppvIsolationMode =
                            value
                                ? AppVIsolationModeEnum.Merge
                                : AppVIsolationModeEnum.Override;
                    }
                }
            }

            public bool IsOverrideDirectory
            {
                get
                {
                    return this.wrapper.SelectedItem != null &&
                        this.wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Directory &&
                        ((TDirectory)this.wrapper.SelectedItem.DiffFileNode).AppvIsolationMode == AppVIsolationModeEnum.Override;
                }
                set
                {
                     // Setting false switches the directory to Merge. Non-directory selections are
                     // ignored.
                     if (this.wrapper.SelectedItem != null &&
                        this.wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.Directory)
                    {
                        ((TDirectory)this.wrapper.SelectedItem.DiffFileNode).AppvIsolationMode = 
                            value 
                            ? AppVIsolationModeEnum.Override 
                            : AppVIsolationModeEnum.Merge;
                    }
                }
            }

            public bool IsMergeRegistry
            {
                get
                {
                    return this.wrapper.SelectedItem != null && 
                        this.wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.RegKey &&
                        ((TRegKey)this.wrapper.SelectedItem.DiffFileNode).AppvIsolationMode == AppVIsolationModeEnum.Merge;
                }
                set
                {
                    // Setting false switches the key to Override. Non-key selections are ignored.
                    if (this.wrapper.SelectedItem != null &&
                        this.wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.RegKey)
                    {
                        ((TRegKey)this.wrapper.SelectedItem.DiffFileNode).AppvIsolationMode = 
                            value 
                            ? AppVIsolationModeEnum.Merge 
                            : AppVIsolationModeEnum.Override;
                    }
                }
            }

            public bool IsOverrideRegistry
            {
                get
                {
                    return this.wrapper.SelectedItem != null &&
                        this.wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.RegKey &&
                        ((TRegKey)this.wrapper.SelectedItem.DiffFileNode).AppvIsolationMode == AppVIsolationModeEnum.Override;
                }
                set
                {
                     // Setting false switches the key to Merge. Non-key selections are ignored.
                     if (this.wrapper.SelectedItem != null &&
                        this.wrapper.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.RegKey)
                    {
                        ((TRegKey)this.wrapper.SelectedItem.DiffFileNode).AppvIsolationMode = 
                            value 
                            ? AppVIsolationModeEnum.Override 
                            : AppVIsolationModeEnum.Merge;
                    }
                }
            }

            public bool IsHeader { get; private set; }

            /// <summary>
            /// Raises PropertyChanged with the given name only when a handler is subscribed.
            /// </summary>
            public void OnPropertyChanged(string propertyName)
            {
                var args = new PropertyChangedEventArgs(propertyName);
                if (this.PropertyChanged != null)
                {
                    PropertyChanged(this, args);
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void MergeDirChecked(object sender, RoutedEventArgs e)
            {
                // A directory change needs a Yes on the warning dialog. On No the node's mode is
                // unchanged, while the item itself stays checked until the menu is rebuilt from
                // the model.
                if (PaceMessageBox.Show(Messages.GetText("APP_NAME"), Messages.GetText("Appv5_dlgMenuItemMergeDirectoryWarn"), PaceMessageBoxButtons.YesNo, PaceMessageBoxImage.Warning) == PaceMessageBoxResult.Yes)
                {
                    this.IsMergeDirectory = true;
                }
            }

            public void OwerrideDirChecked(object sender, RoutedEventArgs e)
            {
                if (PaceMessageBox.Show(Messages.GetText("APP_NAME"), Messages.GetText("Appv5_dlgMenuItemOverrideDirectoryWarn"), PaceMessageBoxButtons.YesNo, PaceMessageBoxImage.Warning) == PaceMessageBoxResult.Yes)
                {
                    this.IsOverrideDirectory = true;
                }
            }

            public void MergeRegChecked(object sender, RoutedEventArgs e)
            {
                // A registry change applies at once, with no confirmation dialog.
                this.IsMergeRegistry = true;
            }

            public void OwerrideRegChecked(object sender, RoutedEventArgs e)
            {
                this.IsOverrideRegistry = true;
            }
        }
    }
}
