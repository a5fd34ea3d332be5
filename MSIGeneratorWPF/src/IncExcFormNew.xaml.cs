/*
 * Code-behind for a WPF window with two trees of captured file-system or registry items, an
 * inclusion tree (tvIncl) and an exclusion tree (tvExcl), where the user moves items between the
 * trees, adds them to named exclusion lists, imports, exports, creates drives and folders, and
 * searches. Every handler fetches the same IncExcFormNewWrapper from BAL.Pools, which is also the
 * DataContext, and hands the data change to it, then restores selection and focus in the trees.
 * The fields tvActive and tvPassive record which tree last got focus; tv_GotFocus swaps them, and
 * most handlers act on tvActive's selected item. Button and menu availability is recomputed from
 * that item's NodeName ("key", "value", "dir", "file" or anything else). Window size, position and
 * state are restored in Window_Initialized and saved in Window_Closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.BAL.Wrappers;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Path = System.IO.Path;
using TreeView = System.Windows.Controls.TreeView;
using Clipboard = System.Windows.Clipboard;
using DataFormat = System.Windows.DataFormat;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;
using Visibility = System.Windows.Visibility;
using Window = System.Windows.Window;

namespace MSIGeneratorWPF
{
    public partial class IncExcFormNew
    {
        private string _findString = string.Empty;
        /// <summary>
        /// Set to true by the Save and Cancel handlers; Window_Closed calls BAL.Pools.Close only
        /// while this is still false, so a close not started by those buttons, such as the title
        /// bar button, still releases the pooled form.
        /// </summary>
        private bool _isButton;
        /// <summary>
        /// Records whether a saved window set was found in Window_Initialized.
        /// </summary>
        private bool _useSet;
        /// <summary>
        /// The tree that last received focus. Handlers read its SelectedItem, and its Name decides
        /// the direction of a move ("tvincl" means inclusion to exclusion). It starts as tvIncl,
        /// with tvPassive as tvExcl.
        /// </summary>
        private TreeView tvActive;
        private TreeView tvPassive;
        /// <summary>
        /// The four context menu entries are kept as fields so SetButtonsEnableDisable can show or
        /// hide each one by the type of the selected node.
        /// </summary>
        private MenuItem itemExport;
        private MenuItem itemImportFolder;
        private MenuItem itemImportFile;
        private MenuItem itemImportRegFile;

        /// <summary>
        /// The wrapper becomes the DataContext before ContextMenuCreator runs, and that method
        /// reads the same pooled wrapper. Any exception here is shown in a message box and not
        /// rethrown, so the window still exists but may be only partly set up. The window is owned
        /// by the CreateMSI form.
        /// </summary>
        public IncExcFormNew()
        {
            try
            {
                _isButton = false;
                InitializeComponent();
                DataContext = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew);
                ContextMenuCreator();
                Owner = BAL.Pools.Forms[BAL.FormName.CreateMSI];
            }
            catch (Exception er)
            {
                MessageBox.Show(er.Message);
            }
        }

        /// <summary>
        /// Maps a node type to a tab of the exclusion edit form: "key" and "value" go to tab 2,
        /// "dir" to tab 0 and "file" to tab 1. Any other name gives -1, which MenuItemClicked
        /// treats as a reason to stop.
        /// </summary>
        private static int GetExclusionTabIndex(BAL.TreeViewItemShort item)
        {
            switch (item.NodeName)
            {
                case "key":
                case "value":
                    return 2;
                case "dir":
                    return 0;
                case "file":
                    return 1;
                default:
                    return -1;
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before Persist, so if the window closes as a result, Window_Closed
            // skips its own Pools.Close call.
            _isButton = true;
            (BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper).Persist();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _isButton = true;
            BAL.Pools.Close(BAL.FormName.IncExcFormNew);
        }
        /// <summary>
        /// Execute on Window Closed Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Persist the position and size of the window
            try
            {
                // Any failure while saving the window set is swallowed by the empty catch below,
                // so closing always goes on to the pool cleanup.
                var windowSet = WindowsConfiguration.GetWindowSet(ToString(), true);
                if (windowSet != null)
                {
                    // Only two states are stored, so a minimized window is saved as "Normal".
                    var state = "Normal";
                    if (WindowState == WindowState.Maximized)
                    {
                        state = "Maximized";
                    }
                    windowSet.State = state;
                    // Negative coordinates are clamped to 0. For example, Left = -8 is stored as
                    // 0, so on the next start the window opens at the screen edge and not partly
                    // off it.
                    windowSet.Left = Left > 0 ? Left : 0;
                    windowSet.Top = Top > 0 ? Top : 0;
                    windowSet.Height = Height;
                    windowSet.Width = Width;
                    WindowsConfiguration.Save();
                }
            }
            catch (Exception)
            {
            }

            // Without this call a window closed other than through Save or Cancel would stay
            // registered in the pool.
            if (!_isButton)
                BAL.Pools.Close(BAL.FormName.IncExcFormNew);
        }

        /// <summary>
        /// Moves the selected item of the active tree to the other tree. Items of type key, value,
        /// dir or file are moved through MoveItem, and both views are rebuilt. The item is then
        /// found again by its path: in the source tree the nearest remaining item at that path is
        /// selected so the cursor stays in place, and in the target tree the moved item itself is
        /// selected. Any other node is only flagged Incl or Excl by NodeId and found again in the
        /// passive tree by NodeId.
        /// </summary>
        private void bIncludeExclude_Click(object sender, RoutedEventArgs e)
        {
            if (tvActive is null)
                return;

            var treeViewItem = tvActive.SelectedItem as BAL.TreeViewItemShort;
            if (treeViewItem is null)
                return;

            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;

            BAL.TreeViewItemShort itemShort;
            if (treeViewItem.NodeName == "key" || treeViewItem.NodeName == "value" ||
                treeViewItem.NodeName == "dir" || treeViewItem.NodeName == "file")
            {
                // The path is read before MoveItem and RefreshView so the same location can be
                // looked up in the rebuilt trees afterwards.
                var path = treeViewItem.FullPathItems;
                // The tree name is compared case-insensitively. From tvIncl the move is an
                // exclusion, from tvExcl an inclusion, and a tree with any other name is left
                // unchanged.
                if (tvActive.Name.ToLower() == "tvincl")
                {
                    fnWrapper.MoveItem(treeViewItem, ActionType.Exclusion);
                    fnWrapper.RefreshView(true, true);
                    itemShort = fnWrapper.FindNearestItemByPath(fnWrapper.TvItemsIncl, path, treeViewItem.NodeName);
                    if (itemShort != null)
                        itemShort.IsSelected = true;
                    BAL.TreeViewItemShort tvItem2 = fnWrapper.FindItemByPath(fnWrapper.TvItemsExcl, path);
                    if (tvItem2 != null)
                        tvItem2.IsSelected = true;
                }
                else if (tvActive.Name.ToLower() == "tvexcl")
                {
                    fnWrapper.MoveItem(treeViewItem, ActionType.Inclusion);
                    fnWrapper.RefreshView(true, true);
                    itemShort = fnWrapper.FindNearestItemByPath(fnWrapper.TvItemsExcl, path, treeViewItem.NodeName);
                    if (itemShort != null)
                        itemShort.IsSelected = true;
                    BAL.TreeViewItemShort tvItem2 = fnWrapper.FindItemByPath(fnWrapper.TvItemsIncl, path);
                    if (tvItem2 != null)
                        tvItem2.IsSelected = true;
                }
                // The search state is reset because the trees it was built over have just changed.
                fnWrapper.resetSearch();
                tvActive_FocusSelected();
            }
            else
            {
                // Any other node type is not moved; it is flagged by NodeId, with the strings
                // "Excl" and "Incl" naming the side it goes to.
                var path = treeViewItem.FullPathItems;
                if (tvActive.Name.ToLower() == "tvincl")
                {
                    fnWrapper.SetInclExcl(treeViewItem.NodeId, "Excl");
                }
                else if (tvActive.Name.ToLower() == "tvexcl")
                {
                    fnWrapper.SetInclExcl(treeViewItem.NodeId, "Incl");
                }
                fnWrapper.resetSearch();
                // tvPassive is the other tree, where the item now appears, so it is looked up
                // there by its NodeId.
                BAL.TreeViewItemShort tvItem = fnWrapper.FindItemByNodeId(tvPassive, treeViewItem.NodeId);
                if (tvItem != null)
                    tvItem.IsSelected = true;

                // The nearest item is searched in the active tree's own source collection and
                // selected, so the active tree keeps a selection near the old place.
                itemShort = fnWrapper.FindNearestItemByPath(tvActive.Items.SourceCollection as
                                                            IEnumerable<BAL.TreeViewItemShort>, path,
                    treeViewItem.NodeName);
                if (itemShort != null)
                    itemShort.IsSelected = true;
                tvActive_FocusSelected();
            }
        }

        private void bToExclList_Click(object sender, RoutedEventArgs e)
        {
            // Opens the context menu built by ContextMenuCreator on a plain left click, without
            // waiting for a right click.
            bToExclList.ContextMenu.IsOpen = (true);
        }

        /// <summary>
        /// Builds two context menus. The one for bToExclList lists only the exclusion lists. The
        /// one shared by both trees puts Import files, Import folder, Import REG File and Export
        /// above the same lists. If the configuration wrapper or the form wrapper is missing, no
        /// menu is built and the four menu item fields stay null.
        /// </summary>
        private void ContextMenuCreator()
        {
            var config = BAL.Pools.GetWrapper(BAL.FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;
            if (config is null)
                return;
            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;

            var cmenu = new ContextMenu();
            var cmenuIncl = new ContextMenu();

            itemImportFile = new MenuItem();
            itemImportFile.Header = "Import files...";
            itemImportFile.Foreground = Brushes.DarkBlue;
            itemImportFile.Click += ButtonImportFilesClick;
            cmenuIncl.Items.Add(itemImportFile);

            itemImportFolder = new MenuItem();
            itemImportFolder.Header = "Import folder...";
            itemImportFolder.Foreground = Brushes.DarkBlue;
            itemImportFolder.Click += ButtonImportFolderClick;
            cmenuIncl.Items.Add(itemImportFolder);

            itemImportRegFile = new MenuItem();
            itemImportRegFile.Header = "Import REG File...";
            itemImportRegFile.Foreground = Brushes.DarkBlue;
            itemImportRegFile.Click += bImportRegistry_Click;
            cmenuIncl.Items.Add(itemImportRegFile);

            itemExport = new MenuItem();
            itemExport.Header = "Export...";
            itemExport.Foreground = Brushes.DarkBlue;
            itemExport.Click += ButtonExportClick;
            cmenuIncl.Items.Add(itemExport);
            cmenuIncl.Items.Add(new Separator());
            // A disabled item used as a caption above the list entries in each menu.
            cmenu.Items.Add(new MenuItem() { Header = Messages.GetText("ADD_TO_EXCL"), IsEnabled = false });
            cmenuIncl.Items.Add(new MenuItem() { Header = Messages.GetText("ADD_TO_EXCL"), IsEnabled = false });
            cmenu.Items.Add(new Separator());
            cmenuIncl.Items.Add(new Separator());
            // Each exclusion list gets a separate MenuItem in each menu, since one WPF element can
            // sit in only one parent. Both items share the header text and MenuItem_Click, which
            // finds the list again by that text.
            foreach (var item in config.ExcLists)
            {
                var menuItem = new MenuItem();
                menuItem.Header = item.Name;
                menuItem.Foreground = Brushes.DarkBlue;
                menuItem.Click += MenuItem_Click;
                cmenu.Items.Add(menuItem);

                menuItem = new MenuItem();
                menuItem.Header = item.Name;
                menuItem.Foreground = Brushes.DarkBlue;
                menuItem.Click += MenuItem_Click;
                cmenuIncl.Items.Add(menuItem);
            }
            bToExclList.ContextMenu = cmenu;
            tvIncl.ContextMenu = cmenuIncl;
            // Both trees share this one menu instance, so showing or hiding an entry affects the
            // menu in both trees.
            tvExcl.ContextMenu = cmenuIncl;
        }

        /// <summary>
        /// Finds the configured exclusion list whose Name equals the clicked item's Header, makes
        /// it SelectedExcList, and adds the active tree's selected item to it. The loop does not
        /// stop at the first match, so if two lists share a name the last one is selected. If no
        /// name matches, nothing is added.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var config = BAL.Pools.GetWrapper(BAL.FormName.Configuration_v3_0) as ConfigurationWrapper_v3_0;
            if (config is null)
                return;

            var treeViewItem = tvActive.SelectedItem as BAL.TreeViewItemShort;
            if (treeViewItem is null)
                return;
            var menuItem = e.Source as MenuItem;

            var isExists = false;
            foreach (var item in config.ExcLists)
            {
                if (item.Name.CompareTo(menuItem.Header) == 0)
                {
                    config.SelectedExcList = item;
                    isExists = true;
                }
            }

            if (!isExists)
            {
                return;
            }
            MenuItemClicked(treeViewItem);
        }

        /// <summary>
        /// Shows the exclusion edit form, chooses its tab, fills its location and name fields with
        /// regex patterns, and presses its Add button through UI automation. If the item is a key,
        /// value, file or dir from the inclusion tree, it is then also moved to the exclusion tree.
        /// Each early return after Show leaves the form open with nothing added.
        /// </summary>
        private void MenuItemClicked(BAL.TreeViewItemShort item)
        {
            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;

            BAL.Pools.Show(BAL.FormName.StandardExclusionFileAddEdit);
            var frm = BAL.Pools.Forms[BAL.FormName.StandardExclusionFileAddEdit] as StandardExclusionFileEdit;
            if (frm is null)
                return;
            // The index is held as a string because GetParents fills it by ref; "-1" means no tab
            // was found.
            var index = "-1";
            var location = string.Empty;
            var name = string.Empty;
            var tab = frm.tab;
            switch (item.NodeName)
            {
                case "key":
                case "value":
                case "dir":
                case "file":
                {
                    // For these node types the wrapper gets the location and name from the item
                    // itself, and the tab follows from the node type.
                    fnWrapper.GetLocationAndName(item, out name, out location);
                    var idx = GetExclusionTabIndex(item);
                    if (idx == -1)
                        return;
                    tab.SelectedIndex = idx;
                    break;
                }
                default:
                {
                    // For any other node, GetParents walks up from the NodeId and fills index,
                    // location and name. A false result or an index of -1 stops here.
                    var result = fnWrapper.GetParents(item.NodeId, ref index, ref location, ref name);
                    if (!result)
                        return;
                    if (Convert.ToInt32(index) == -1)
                        return;
                    tab.SelectedIndex = Convert.ToInt32(index);
                    break;
                }
                
            }

            // Regex metacharacters are escaped so the path is matched literally as a regex. For example,
            // the location C:\App becomes ^C:\\App, prefix-anchored with no end anchor, so
            // subpaths also match.
            var matchLocation = string.IsNullOrEmpty(location.Trim()) ? string.Empty : "^" + Regex.Escape(location.Trim());
            // The name is anchored at both ends, so the file name a.txt becomes ^a\.txt$ and
            // matches only that whole name. An empty value name comes as ".*" and stays a wildcard.
            var matchName = string.IsNullOrEmpty(name.Trim()) ? string.Empty : "^" + (name == ".*" ? name : Regex.Escape(name.Trim())) + "$";
            frm.tbSetLocation.Text = matchLocation;
            frm.tbSetName.Text = matchName;
            // Invoking the ButtonAutomationPeer raises the Add button's click as if the user
            // pressed it, so the form's own add logic runs on the two text boxes filled just
            // above. That is why the fields must be set first.
            var autoPeer = new System.Windows.Automation.Peers.ButtonAutomationPeer(frm.btnSetAdd);
            var invokeProv = autoPeer.GetPattern(System.Windows.Automation.Peers.PatternInterface.Invoke)
                as System.Windows.Automation.Provider.IInvokeProvider;
            if (invokeProv is null)
                return;
            invokeProv.Invoke();

            // A plain case-insensitive name check. Adding from the exclusion tree leaves the item
            // where it is, since it is already excluded.
            if (tvActive.Name.ToLower() == "tvincl")
            {
                if (item.NodeName == "key" || item.NodeName == "value" ||
                item.NodeName == "file" || item.NodeName == "dir")
                {
                    fnWrapper.MoveItem(item, ActionType.Exclusion);
                    fnWrapper.RefreshView(true, false);
                }
            }
        }

        /// <summary>
        /// Makes tvIncl the active tree, then shows the panels the form type needs. The File type
        /// shows the file import, drive and folder buttons, and the Registry type shows the REG
        /// import. Both show Export and Import only when the configuration is licensed. Any other
        /// type collapses the jump, export and import panels. Then the saved window state, size and
        /// position are restored when a window set exists.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            tvActive = tvIncl;
            tvPassive = tvExcl;
            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;

            switch (fnWrapper.FormType)
            {
                case BAL.DiffType.File:
                    StackPanel_Jump.Visibility = Visibility.Visible;
                    if (CurrentConfiguration.IsLicensed)
                    {
                        StackPanel_Export.Visibility = Visibility.Visible;
                        StackPanel_Import.Visibility = Visibility.Visible;
                        bImportFiles.Visibility = Visibility.Visible;
                        bImportFolder.Visibility = Visibility.Visible;
                        bCreateDrive.Visibility = Visibility.Visible;
                        bCreateFolder.Visibility = Visibility.Visible;
                        bImportRegistry.Visibility = Visibility.Collapsed;
                        bExport.Visibility = Visibility.Visible;
                    }
                    break;
                case BAL.DiffType.Registry:
                    StackPanel_Jump.Visibility = Visibility.Visible;
                    if (CurrentConfiguration.IsLicensed)
                    {
                        StackPanel_Export.Visibility = Visibility.Visible;
                        StackPanel_Import.Visibility = Visibility.Visible;
                        bImportFiles.Visibility = Visibility.Collapsed;
                        bImportFolder.Visibility = Visibility.Collapsed;
                        bCreateDrive.Visibility = Visibility.Collapsed;
                        bCreateFolder.Visibility = Visibility.Collapsed;
                        bImportRegistry.Visibility = Visibility.Visible;
                        bExport.Visibility = Visibility.Visible;
                    }
                    break;
                default:
                    StackPanel_Jump.Visibility = Visibility.Collapsed;
                    StackPanel_Export.Visibility = Visibility.Collapsed;
                    StackPanel_Import.Visibility = Visibility.Collapsed;
                    bImportFiles.Visibility = Visibility.Collapsed;
                    bImportFolder.Visibility = Visibility.Collapsed;
                    bCreateDrive.Visibility = Visibility.Collapsed;
                    bCreateFolder.Visibility = Visibility.Collapsed;
                    bImportRegistry.Visibility = Visibility.Collapsed;
                    break;
            }

            // Unlike Window_Closed, this lookup passes no second argument. A null result means no
            // saved settings, so the XAML defaults stay.
            var windowSet = WindowsConfiguration.GetWindowSet(ToString());
            _useSet = windowSet != null;
            if (!_useSet) return;
            var windowState = WindowState.Normal;
            if (string.CompareOrdinal(windowSet.State, "Maximized") == 0)
            {
                windowState = WindowState.Maximized;
            }
            WindowState = windowState;
            // A maximized window keeps its restore bounds from the XAML defaults, because the
            // stored ones are applied only in the Normal state.
            if (windowState != WindowState.Normal)
                return; // No need to set the size and position if maximized
            Left = windowSet.Left;
            Top = windowSet.Top;
            Height = windowSet.Height;
            Width = windowSet.Width;
            // Manual placement keeps the window from being re-centred, which would override the
            // restored Left and Top.
            WindowStartupLocation = WindowStartupLocation.Manual;
        }

        /// <summary>
        /// Asks the wrapper to jump to the selected node. Key, value, file and dir items are passed
        /// as objects; any other node is passed by its NodeId.
        /// </summary>
        private void bJumpTo_Click(object sender, RoutedEventArgs e)
        {
            if (tvActive is null)
                return;
            var treeViewItem = tvActive.SelectedItem as BAL.TreeViewItemShort;
            if (treeViewItem is null)
                return;
            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;
            if (treeViewItem.NodeName == "key" || treeViewItem.NodeName == "value" ||
                treeViewItem.NodeName == "file" || treeViewItem.NodeName == "dir")
            {
                fnWrapper.JumpTo(treeViewItem);
            }
            else
            {
                fnWrapper.JumpTo(treeViewItem.NodeId);
            }
        }

        /// <summary>
        /// Exports the selected item of the active tree: a key or value to a .reg file, a dir into
        /// a chosen folder, and a file to a chosen file name. Any other node type exports nothing.
        /// The tree name is compared case-sensitively here, and an unknown name falls back to
        /// Include.
        /// </summary>
        private void ButtonExportClick(object sender, RoutedEventArgs e)
        {
            if (tvActive is null)
                return;

            var treeViewItem = tvActive.SelectedItem as BAL.TreeViewItemShort;
            if (treeViewItem is null)
                return;

            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;

            IncExcl searchIn;
            if (tvActive.Name == "tvIncl")
            {
                searchIn = IncExcl.Include;
            }
            else if (tvActive.Name == "tvExcl")
            {
                searchIn = IncExcl.Exclude;
            }
            else
            {
                searchIn = IncExcl.Include;
            }

            switch (treeViewItem.NodeName.ToLower())
            {
                case "value":
                case "key":
                    var saveFileDlg = new SaveFileDialog { Title = "Select reg file", CheckPathExists = true, DefaultExt = ".reg", AddExtension = true, Filter = "Registry files|*.reg", FilterIndex = 0, OverwritePrompt = true, ValidateNames = true };
                    // ShowDialog returns bool?, so only an explicit false (Cancel) stops the
                    // export.
                    if (false == saveFileDlg.ShowDialog())
                        return;
                    if (saveFileDlg.FileName != string.Empty)
                    {
                        fnWrapper.ExportRegistry(treeViewItem, saveFileDlg.FileName, searchIn, null,false);
                    }
                    break;
                case "dir":
                    // The folder dialog's result is not read; the export runs only if SelectedPath
                    // is not empty.
                    var browseFolder = new System.Windows.Forms.FolderBrowserDialog();
                    browseFolder.Description = Messages.GetText("SELECT_EXPORT_FOLDER");
                    browseFolder.ShowNewFolderButton = true;
                    browseFolder.RootFolder = Environment.SpecialFolder.MyComputer;
                    browseFolder.ShowDialog();
                    if (browseFolder.SelectedPath != string.Empty)
                    {
                        fnWrapper.ExportFileSystem(treeViewItem, browseFolder.SelectedPath, searchIn, false);
                    }
                    break;
                case "file":
                    // The dialog proposes the item's own file name and extension. DereferenceLinks
                    // = false keeps a chosen shortcut as the target path.
                    var saveFileDialog1 = new SaveFileDialog
                    {
                        Title = Messages.GetText("SELECT_TARGET_FILENAME"),
                        FileName = Path.GetFileName(treeViewItem.Name),
                        DefaultExt = Path.GetExtension(treeViewItem.Name),
                        ValidateNames = true,
                        OverwritePrompt = true,
                        DereferenceLinks = false
                    };
                    if (saveFileDialog1.ShowDialog() == false)
                        return;
                    if (string.IsNullOrEmpty(saveFileDialog1.FileName))
                        return;
                    fnWrapper.ExportFileSystem(treeViewItem, saveFileDialog1.FileName, searchIn, false);
                    break;
            }
            tvActive.Focus();
        }

        /// <summary>
        /// Imports a chosen folder under the selected item, then selects and expands the new node
        /// in the inclusion tree. The path for that lookup is the selected item's path plus the
        /// last part of the chosen folder. For example, [C:, Data] with "E:\Src\Lib" gives [C:,
        /// Data, Lib]. A drive root such as "E:\" trims to the single part "E:", and that becomes
        /// the whole path.
        /// </summary>
        private void ButtonImportFolderClick(object sender, RoutedEventArgs e)
        {
            if (tvActive is null)
                return;
            var treeViewItem = tvActive.SelectedItem as BAL.TreeViewItemShort;
            if (treeViewItem is null)
                return;
            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;

            var folderBrowse = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowse.RootFolder = Environment.SpecialFolder.MyComputer;
            folderBrowse.ShowNewFolderButton = false;
            if (folderBrowse.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                fnWrapper.ImportFolder(treeViewItem, folderBrowse.SelectedPath, true);
                var path = treeViewItem.FullPathItems;
                // The trailing backslash is trimmed first so that "E:\Src\" still ends in "Src"
                // and not in an empty part.
                var newPath = folderBrowse.SelectedPath.TrimEnd('\\').Split('\\').ToList();
                if (newPath.Count == 1)
                    path = newPath;
                else
                    path.Add(newPath.Last());

                treeViewItem = fnWrapper.FindItemByPath(fnWrapper.TvItemsIncl, path);
                if (treeViewItem is not null)
                {
                    treeViewItem.IsSelected = true;
                    treeViewItem.IsExpanded = true;
                }
                tvActive.Focus();
            }
        }

        /// <summary>
        /// Imports one or more chosen files under the selected item, then keeps that item selected
        /// and puts focus back on the active tree. The FileNames array is passed to ImportFile
        /// whatever the dialog returned.
        /// </summary>
        private void ButtonImportFilesClick(object sender, RoutedEventArgs e)
        {
            if (tvActive is null)
                return;

            var treeViewItem = tvActive.SelectedItem as BAL.TreeViewItemShort;
            if (treeViewItem is null)
                return;

            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;

            var openFileDialog1 = new OpenFileDialog
            {
                Multiselect = true,
                DereferenceLinks = false,
                CheckPathExists = true,
                CheckFileExists = true,
                ValidateNames = true
            };
            openFileDialog1.ShowDialog();
            fnWrapper.ImportFile(treeViewItem, openFileDialog1.FileNames, true);
            treeViewItem.IsSelected = true;
            tvActive.Focus();
        }

        /// <summary>
        /// Imports a chosen .reg file. Unlike the other import handlers, this one does not need a
        /// selected item. An empty FileName means nothing is imported.
        /// </summary>
        private void bImportRegistry_Click(object sender, RoutedEventArgs e)
        {
            if (tvActive is null)
                return;
            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;

            var openFileDialog1 = new OpenFileDialog
            {
                Multiselect = false,
                DereferenceLinks = false,
                CheckPathExists = true,
                CheckFileExists = true,
                ValidateNames = true,
                Filter = Messages.GetText("REGISTRY_FILES") + "|*.reg"
            };
            openFileDialog1.ShowDialog();
            if (openFileDialog1.FileName != string.Empty)
                fnWrapper.ImportRegistry(openFileDialog1.FileName);
            tvActive.Focus();
        }

        /// <summary>
        /// Maps the selected data item to its TreeViewItem container and focuses it, so keyboard
        /// focus follows the selection. If no container has been generated for the item, nothing is
        /// focused.
        /// </summary>
        private void tvActive_FocusSelected()
        {
            var tvitem = FindTreeViewItem(tvActive, tvActive.SelectedItem as BAL.TreeViewItemShort);
            if (tvitem is not null)
                tvitem.Focus();
        }

        /// <summary>
        /// Makes the tree that got focus the active one and the other the passive one. The active
        /// border is drawn in DodgerBlue and the passive one in LightGray, both 2 thick so the
        /// layout does not shift when they swap. Then any tree with no selection gets its first
        /// item selected, the buttons are updated for the new active selection, and focus moves to
        /// the selected item's container.
        /// </summary>
        private void tv_GotFocus(object sender, RoutedEventArgs e)
        {
            var tv = sender as TreeView;
            if (tv is null)
                return;
            if (tv.Name.ToLower() == "tvincl")
            {
                tvActive = tvIncl;
                tvPassive = tvExcl;
            }
            else if (tv.Name.ToLower() == "tvexcl")
            {
                tvActive = tvExcl;
                tvPassive = tvIncl;
            }

            tvActive.BorderBrush = Brushes.DodgerBlue;
            tvActive.BorderThickness =new Thickness(2);

            tvPassive.BorderBrush = Brushes.LightGray;
            tvPassive.BorderThickness = new Thickness(2);

            SelectFirstTreeViewItems();
            SetButtonsEnableDisable();
            tvActive_FocusSelected();
        }

        /// <summary>
        /// Tries a top-level container first, then searches depth-first below each generated
        /// top-level container. The result is null when the item has no generated container, for
        /// example inside a collapsed branch.
        /// </summary>
        private TreeViewItem FindTreeViewItem(TreeView tv, BAL.TreeViewItemShort itemshort)
        {
            var tvitem = tv.ItemContainerGenerator.ContainerFromItem(itemshort) as TreeViewItem;
            if (tvitem is not null)
                return tvitem;

            foreach (var tvi in tv.Items.Cast<BAL.TreeViewItemShort>())
            {
                var imyTV = tv.ItemContainerGenerator.ContainerFromItem(tvi) as TreeViewItem;
                // A top-level item whose container has not been generated yet is skipped, together
                // with its subtree.
                if (imyTV is null) continue;
                tvitem = FindTreeViewItem_InSubtree(imyTV, itemshort);
                if (tvitem is not null)
                {
                    return tvitem;
                }

            }
            return null;
        }

        /// <summary>
        /// The recursive step of FindTreeViewItem. It checks this container's direct children, then
        /// descends into each child's container. A null container ends that branch.
        /// </summary>
        private TreeViewItem FindTreeViewItem_InSubtree(TreeViewItem tvitem, BAL.TreeViewItemShort item)
        {
            if (tvitem is null)
                return null;
            var subItemTVitem = tvitem.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
            if (subItemTVitem is not null)
                return subItemTVitem;
            foreach (var subitem in tvitem.Items.Cast<BAL.TreeViewItemShort>())
            {
                var itemTV = tvitem.ItemContainerGenerator.ContainerFromItem(subitem) as TreeViewItem;
                subItemTVitem = FindTreeViewItem_InSubtree(itemTV, item);
                if (subItemTVitem is not null)
                {
                    return subItemTVitem;
                }
            }
            return null;
        }

        /// <summary>
        /// Updates the buttons from the active tree's selection. Exclude is enabled only when
        /// tvIncl is active, Include only for any other active tree, and both are disabled together
        /// with bToExclList when nothing is selected. The node type then decides which context menu
        /// entries show and which of the jump, export and file-system buttons are enabled.
        /// </summary>
        private void SetButtonsEnableDisable()
        {
            if (tvActive is null)
            {
                bExclude.IsEnabled = false;
                bInclude.IsEnabled = false;
                bToExclList.IsEnabled = false;
                return;
            }
            var nodeName = string.Empty;
            var treeViewItem = tvActive.SelectedItem as BAL.TreeViewItemShort;
            if (treeViewItem is not null)
            {
                nodeName = treeViewItem.NodeName.ToLower();
            }
            // No selection gives an empty name, which also falls to the default case below and
            // disables every action button.
            if (string.IsNullOrEmpty(nodeName))
            {
                bExclude.IsEnabled = false;
                bInclude.IsEnabled = false;
                bToExclList.IsEnabled = false;
            }
            else
            {
                bToExclList.IsEnabled = true;
                if (tvActive.Name == "tvIncl")
                {
                    bExclude.IsEnabled = true;
                    bInclude.IsEnabled = false;
                }
                else
                {
                    bExclude.IsEnabled = false;
                    bInclude.IsEnabled = true;
                }
            }
            switch (nodeName)
            {
                // Registry nodes leave bImportFiles, bImportFolder and bCreateFolder unchanged; in
                // the Registry form type Window_Initialized has already collapsed them.
                case "key":
                case "value":
                    itemImportFile.Visibility = Visibility.Collapsed;
                    itemImportFolder.Visibility = Visibility.Collapsed;
                    itemImportRegFile.Visibility = Visibility.Visible;
                    itemExport.Visibility = Visibility.Visible;
                    bJumpTo.IsEnabled = true;
                    bExport.IsEnabled = true;
                    break;
                case "dir":
                    itemImportFile.Visibility = Visibility.Visible;
                    itemImportFolder.Visibility = Visibility.Visible;
                    itemImportRegFile.Visibility = Visibility.Collapsed;
                    itemExport.Visibility = Visibility.Visible;
                    bJumpTo.IsEnabled = true;
                    bExport.IsEnabled = true;
                    bImportFiles.IsEnabled = true;
                    bImportFolder.IsEnabled = true;
                    bCreateFolder.IsEnabled = true;
                    break;
                case "file":
                    itemImportFile.Visibility = Visibility.Collapsed;
                    itemImportFolder.Visibility = Visibility.Collapsed;
                    itemImportRegFile.Visibility = Visibility.Collapsed;
                    itemExport.Visibility = Visibility.Visible;
                    bJumpTo.IsEnabled = true;
                    bExport.IsEnabled = true;
                    bImportFiles.IsEnabled = false;
                    bImportFolder.IsEnabled = false;
                    bCreateFolder.IsEnabled = false;
                    break;
                default:
                    itemImportFile.Visibility = Visibility.Collapsed;
                    itemImportFolder.Visibility = Visibility.Collapsed;
                    itemImportRegFile.Visibility = Visibility.Collapsed;
                    itemExport.Visibility = Visibility.Collapsed;
                    bJumpTo.IsEnabled = false;
                    bExport.IsEnabled = false;
                    bImportFiles.IsEnabled = false;
                    bImportFolder.IsEnabled = false;
                    bCreateFolder.IsEnabled = false;
                    break;
            }
        }

        /// <summary>
        /// Selection changes in the passive tree are ignored, because the buttons always reflect
        /// tvActive. The trees are matched by Name.
        /// </summary>
        private void tvActive_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var senderTreeView = sender is not TreeView;
            if (senderTreeView)
                return;

            if ((sender as TreeView).Name == tvActive.Name)
                SetButtonsEnableDisable();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // The inclusion tree is made active again on the first render. Focusing it then raises
            // tv_GotFocus, which sets the borders and buttons.
            tvActive = tvIncl;
            tvPassive = tvExcl;
            SelectFirstTreeViewItems();
            tvActive.Focus();
        }

        /// <summary>
        /// Gives each tree a selection if it has items but none is selected, picking its first
        /// top-level item. The passive tree is handled first. Selection goes through the data
        /// item's IsSelected, not the container.
        /// </summary>
        private void SelectFirstTreeViewItems()
        {
            if (tvPassive.HasItems && tvPassive.SelectedItem is null)
            {
                (tvPassive.Items[0] as BAL.TreeViewItemShort).IsSelected = true;
            }

            if (tvActive.HasItems && tvActive.SelectedItem is null)
            {
                (tvActive.Items[0] as BAL.TreeViewItemShort).IsSelected = true;
            }
        }

        /// <summary>
        /// Closes any earlier result popup, then asks the wrapper to search the active tree for the
        /// entered text. The tree name tells the wrapper which tree to search. A non-empty return
        /// string is shown in the ppFind popup; an empty one shows nothing.
        /// </summary>
        private void btnFind_Click(object sender, RoutedEventArgs e)
        {
            ppFind.IsOpen = false;

            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;

            var str = fnWrapper.FindInTree(tvActive.ItemsSource as
                                            DispatchedObservableCollection<BAL.TreeViewItemShort>,
                                            txtFindString.Text, tvActive.Name);
            if (!string.IsNullOrEmpty(str))
            {
                ppFindText.Text = str;
                ppFind.IsOpen = true;
            }
            tvActive.Focus();
        }

        /// <summary>
        /// Asks for a drive letter and creates a drive node. Trailing ':', '\', '/' and spaces are
        /// trimmed, so "d:\" becomes "d", and exactly one letter A to Z must remain after
        /// upper-casing: "dd" fails the length check and "1" fails the range check. A false result
        /// from CreateDrive is reported as an existing drive. On success the new "D:" node is
        /// selected and expanded in the inclusion tree.
        /// </summary>
        private void ButtonCreateDriveClick(object sender, RoutedEventArgs e)
        {
            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;

            var driveLetter = Interaction.InputBox(Messages.GetText("ENTER_DRIVE_LETTER") + ":", Messages.GetText("CREATE_DRIVE"));
            if (string.IsNullOrEmpty(driveLetter))
                return;
            driveLetter = driveLetter.TrimEnd(':', '\\', '/', ' ');
            if (driveLetter.Length != 1)
            {
                MessageBox.Show(Messages.GetText("SHOUD_BE_DRIVE"));
                return;
            }
            char letter = driveLetter.ToUpper()[0];
            if (letter < 'A' || letter > 'Z')
            {
                MessageBox.Show(Messages.GetText("SHOUD_BE_DRIVE"));
                return;
            }
            bool res = fnWrapper.CreateDrive(letter);
            if (res == false)
            {
                MessageBox.Show(String.Format(Messages.GetText("DRIVE_EXISTS"),
                                                   letter.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                return;
            }
            BAL.TreeViewItemShort tv = fnWrapper.FindItemByPath(fnWrapper.TvItemsIncl, new List<string> { (letter + ":") });
            if (tv is not null)
            {
                tv.IsSelected = true;
                tv.IsExpanded = true;
            }
            tvActive.Focus();
        }

        /// <summary>
        /// Asks for a folder name, rejects names with characters invalid in file names, and names
        /// the first bad character found. It then creates the folder under the selected item and
        /// selects the new node in the inclusion tree. For a selected file the last path part is
        /// dropped, so the folder is looked up beside the file: [C:, Data, a.txt] with "New" gives
        /// [C:, Data, New].
        /// </summary>
        private void ButtonCreateFolderClick(object sender, RoutedEventArgs e)
        {
            if (tvActive is null)
                return;
            var treeViewItem = tvActive.SelectedItem as BAL.TreeViewItemShort;
            if (treeViewItem is null)
                return;
            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;

            var folderName = Interaction.InputBox(Messages.GetText("ENTER_FOLDER_NAME") + ":", Messages.GetText("CREATE_FOLDER"));
            if (string.IsNullOrEmpty(folderName))
                return;
            if (folderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                var message = String.Format(Messages.GetText("ONE_MORE_WRONG_CHARACTER"), folderName[folderName.IndexOfAny(Path.GetInvalidFileNameChars())]);
                MessageBox.Show(message);
                return;
            }

            // The path is read before CreateFolder so the lookup starts from the location that was
            // selected when the folder was created.
            var path = treeViewItem.FullPathItems;
            fnWrapper.CreateFolder(treeViewItem, folderName);
            if (treeViewItem.NodeName == "file")
                path.RemoveAt(path.Count - 1);
            path.Add(folderName);
            treeViewItem = fnWrapper.FindItemByPath(fnWrapper.TvItemsIncl, path);
            if (treeViewItem is not null)
            {
                treeViewItem.IsSelected = true;
                treeViewItem.IsExpanded = true;
            }
            tvActive.Focus();
        }

        /// <summary>
        /// Clicking a tree gives it focus, so tv_GotFocus makes it the active tree before the click
        /// is handled further.
        /// </summary>
        private void tv_MouseDown(object sender, MouseButtonEventArgs e)
        {
            (sender as TreeView).Focus();
        }

        /// <summary>
        /// Toggles the check mark of the active tree's selected item and puts focus back on the
        /// tree.
        /// </summary>
        private void ExecutedCmdIsChecked(object sender, ExecutedRoutedEventArgs e)
        {
            if (tvActive is null)
                return;
            var treeViewItem = tvActive.SelectedItem as BAL.TreeViewItemShort;
            if (treeViewItem is null)
                return;
            treeViewItem.IsChecked = !treeViewItem.IsChecked;
            tvActive.Focus();
        }

        private void CanExecuteCmdIsChecked(object sender, CanExecuteRoutedEventArgs e)
        {
            // The command is enabled only when its routed source is a TreeView, so it does nothing
            // while focus sits in another control.
            var treeView = e.Source as TreeView;
            e.CanExecute = !(treeView is null);
        }


        private void ExecutedCmdExcludeInclude(object sender, ExecutedRoutedEventArgs e)
        {
            // The command path reuses the button handler, which ignores its sender and event
            // arguments and reads only tvActive.
            bIncludeExclude_Click(sender, e);
            tvActive.Focus();
        }

        private void CanExecuteCmdExcludeInclude(object sender, CanExecuteRoutedEventArgs e)
        {
            var treeView = e.Source as TreeView;
            e.CanExecute = !(treeView is null);
        }

        /// <summary>
        /// Static RoutedCommand instances, created once and shared by every instance of this
        /// window.
        /// </summary>
        public static RoutedCommand CmdExcludeInclude = new RoutedCommand();
        public static RoutedCommand CmdIsChecked = new RoutedCommand();

        private void btnFind_MouseLeave(object sender, MouseEventArgs e)
        {
            // Hides the find result popup as soon as the pointer leaves the Find button.
            ppFind.IsOpen = false;
        }

        /// <summary>
        /// Exports the whole active tree, not just the selection. The kind of export follows the
        /// first top-level item's NodeName. For "key", every item and its children are written
        /// through one StreamWriter into a single .reg file, which is ended with a blank line and
        /// closed here. For "dir", each top-level item is exported into one chosen folder. Both
        /// paths pass true as the final argument, where single-item exports pass false. Any other
        /// first node name exports nothing.
        /// </summary>
        private void bExportChecked_Click(object sender, RoutedEventArgs e)
        {
            if (tvActive is null)
                return;

            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return;

            IncExcl searchIn;
            if (tvActive.Name == "tvExcl")
            {
                searchIn = IncExcl.Exclude;
            }
            else
            {
                searchIn = IncExcl.Include;
            }
            string regFilePath = string.Empty;
            StreamWriter writer = null;

            var items = tvActive.ItemsSource as DispatchedObservableCollection<BAL.TreeViewItemShort>;
            if(items is null)
                return;
            var firstItem =  items.FirstOrDefault();
            if(firstItem is null)
                return;

            switch (firstItem.NodeName.ToLower())
            {
                case "key":
                    if (string.IsNullOrEmpty(regFilePath))
                    {
                        var saveFileDlg = new SaveFileDialog
                        {
                            Title = "Select reg file",
                            CheckPathExists = true,
                            DefaultExt = ".reg",
                            AddExtension = true,
                            Filter = "Registry files|*.reg",
                            FilterIndex = 0,
                            OverwritePrompt = true,
                            ValidateNames = true
                        };
                        if (saveFileDlg.ShowDialog() == false)
                            return;
                        regFilePath = saveFileDlg.FileName;
                    }
                    if (regFilePath != string.Empty)
                    {
                        // The writer starts as null, and ExportCheckedRegestry returns the writer
                        // that the wrapper's ExportRegistry calls produce. The caller owns that
                        // writer and must close it.
                        writer = ExportCheckedRegestry(items, regFilePath, writer, searchIn);
                        writer.WriteLine();
                        writer.Close();
                    }
                    break;
                case "dir":
                    var browseFolder = new System.Windows.Forms.FolderBrowserDialog();
                    browseFolder.Description = Messages.GetText("SELECT_EXPORT_FOLDER");
                    browseFolder.ShowNewFolderButton = true;
                    browseFolder.RootFolder = Environment.SpecialFolder.MyComputer;
                    browseFolder.ShowDialog();
                    if (browseFolder.SelectedPath != string.Empty)
                    {
                        foreach (var item in items)
                        {
                            fnWrapper.ExportFileSystem(item, browseFolder.SelectedPath, searchIn, true);
                        }
                    }
                    break;
            }
            tvActive.Focus();
        }

        /// <summary>
        /// Walks the items depth-first, exporting each one before its Children. The same
        /// StreamWriter is threaded through every ExportRegistry call so all entries go to one
        /// file; each call's returned writer is passed to the next. It returns null without
        /// exporting anything if the wrapper is missing.
        /// </summary>
        private StreamWriter ExportCheckedRegestry(IEnumerable<BAL.TreeViewItemShort> items, string filePath, StreamWriter fileStream, IncExcl includeStatus)
        {
            var stream = fileStream;
            var fnWrapper = BAL.Pools.GetWrapper(BAL.FormName.IncExcFormNew) as IncExcFormNewWrapper;
            if (fnWrapper is null)
                return null;

            foreach (var item in items)
            {
                stream = fnWrapper.ExportRegistry(item, filePath, includeStatus, stream, true);
                if (item.Children != null)
                    stream = ExportCheckedRegestry(item.Children, filePath, stream, includeStatus);
            }
            return stream;
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
