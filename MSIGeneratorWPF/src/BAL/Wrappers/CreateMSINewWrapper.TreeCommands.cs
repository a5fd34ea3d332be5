/*
 * Handles the commands of the difference tree and list views: creating folders and drives,
 * exporting selected registry entries or files, and opening Explorer or Regedit at a selected
 * item. It also flattens tree items into list-view rows and expands trees to a set depth. Each
 * command reads the shared SelectedItem or SelectedItems, works on its diff-model node (TNode,
 * TDirectory, TFile, TRegKey, TRegValue), and then updates the matching TreeViewItemShortNew rows
 * so the view follows the model. HeaderCheckBoxWrapper drives the Created/Modified/Deleted filter
 * check boxes and pushes their state back into the CreateMSINew wrapper taken from Pools.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BusinessLayer;
using BusinessLayer.Common.Messaging;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.SharedViewModels;
using Microsoft.Win32;
using ZetaLongPaths;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public partial class CreateMSINewWrapper : BasicWrapper
    {
        /// <summary>
        /// Adds a new folder under the selected node, asking for the name in either of two ways. In
        /// list-view mode the user picks a target folder from a list of paths; otherwise a message
        /// box asks for a name under the selected directory, or under a selected file's directory.
        /// Does nothing if nothing is selected or any dialog is cancelled.
        /// </summary>
        private void CreateFolder(object args)
        {
            if (SelectedItem == null)
            {
                return;
            }

            TNode selectedNode = SelectedItem.DiffFileNode;
            string createFolderName;
            TreeViewItemShortNew item = null;

            if (ListViewIsChecked)
            {
                // A null list means no target folders could be offered, so the command is
                // abandoned.
                IEnumerable<string> listOfFolderPaths = CreateListOfFolderPaths(SelectedItem);
                if (listOfFolderPaths == null)
                {
                    return;
                }

                var formWrapper = Pools.GetWrapper(FormName.CreateDirectoryForListView) as CreateDirectoryForListViewWrapper;
                if (formWrapper == null)
                {
                    return;
                }

                // The first regex requires a name whose first and last non-blank characters are
                // not dots or whitespace, so "a", " my.dir " are accepted but ".x" and "x." are
                // not. The second rejects any name containing \ / : * ? " < > | or a control
                // character 0x00-0x1F.
                formWrapper.Initialize(
                    null, listOfFolderPaths,
                    ZlpPathHelper.GetDirectoryPathNameFromFilePath(selectedNode.FullPath), null, null,
                    new Regex(
                            @"^\s*(([^\.\s].*[^\.\s])|([^\.\s]))\s*$",
                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled),
                    new Regex(
                            @"[\\/:*\?""<>\|" +
                            "\x00-\x1F]",
                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled));
                Pools.Show(FormName.CreateDirectoryForListView);
                // The dialog's outcome is read from the static Result, not from the wrapper
                // instance.
                if (CreateDirectoryForListViewWrapper.Result == MessageBoxResult.Cancel)
                {
                    return;
                }

                createFolderName = formWrapper.Input;
                // The chosen path replaces the originally selected node, and the tree row for it
                // is looked up so the new child can be attached to the right row.
                selectedNode = this.diffModel.LocalDrives.FindDirectoryByPath(formWrapper.SelectedItem);

                string itemPath = selectedNode.FullPath;
                item = FindItemInTreeByPath(itemPath, TvItemsLocalDrives);
            }
            else
            {
                // For a selected file the folder is offered in the file's parent directory, so the
                // prompt shows where the folder will really appear.
                string itemPath = selectedNode.ItemType == TNode.NodeType.Directory ? selectedNode.FullPath : ZlpPathHelper.GetDirectoryPathNameFromFilePath(selectedNode.FullPath);

                var matchCondition = new Regex(
                    @"^\s*(([^\.\s].*[^\.\s])|([^\.\s]))\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
                var notMatchCondition = new Regex(@"[\\/:*\?""<>\|" + "\x00-\x1F]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

                // When the selected row has no parent it is a drive root, so the prompt says
                // "drive" instead of "folder".
                MsgBoxWPFWrapper.Result res = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("CREATE_FOLDER"), $"{Messages.GetText("ENTER_FOLDER_NAME")} {Messages.GetText("TO_CREATE_IT_IN")} \n '{itemPath}' {(SelectedItem.Parent == null ? "drive" : "\n folder")}",
                    true, true, matchCondition, Messages.GetText("NON_VALID_FOLDER_NAME"),
                    notMatchCondition, Messages.GetText("FORBIDDEN_CHARACTERS"), null, null, Messages.GetText("MessageBtnCreate"), null);

                if (res.ButtonClicked != MessageBoxResult.OK)
                {
                    return;
                }

                // Trimmed because the validation regex allows leading and trailing whitespace
                // around the name.
                createFolderName = res.Text.Trim();
                item = SelectedItem;
            }

            var model = item.DiffFileNode;
            // In list-view mode the target is the directory found from the dialog's selection, not
            // the node of the tree row.
            if (ListViewIsChecked)
            {
                model = selectedNode;
            }

            TDirectory dir;  // If folder is created as a child of a selected file, the created folder becomes a sibling of the file.
            if (model.ItemType == TNode.NodeType.File)
            {
                var file = model as TFile;
                if (file == null)
                {
                    return;
                }

                dir = file.ParentDirectory;
                // The tree row moves up to the file's parent as well, so the new row is added
                // beside the file's row.
                item = item.Parent;
            }
            else
            {
                dir = model as TDirectory;
            }

            if (dir == null)
            {
                return;
            }

            var addDir = new TDirectory(createFolderName);
            // The directory returned by AddDirectory is used from here on, not the one just
            // constructed, so the tree row is bound to the node the model actually holds.
            addDir = dir.AddDirectory(addDir);

            var newTreeItem = new TreeViewItemShortNew(addDir, item);

            // Any existing child row with the same ID (compared ignoring case) is removed first,
            // so adding a name that already exists does not show two rows for one directory.
            item.Children.Remove(item.Children.FirstOrDefault(child => child.DiffFileNode.ID.Equals(addDir.ID, StringComparison.OrdinalIgnoreCase)));

            item.Children.Add(newTreeItem);

            newTreeItem.SelectAndInclude();

            // Applies the current "included" filter flags to the new row so it is shown or hidden
            // like its neighbours.
            newTreeItem.TreeViewItemShortNewVisible(IsCheckCreatedIncl, IsCheckUpdatedIncl, IsCheckDeletedIncl, null);

            ApplicationWrapper.RefreshInstallDirList();
        }

        /// <summary>
        /// Adds a new drive root after asking for a single letter. Letters of drives already in the
        /// model are rejected: for drives "C:\" and "D:\" the names trim to "C" and "D" and the
        /// rejecting pattern is ^[CD]$.
        /// </summary>
        private void CreateDrive(object args)
        {
            IEnumerable<string> drives = diffModel.LocalDrives.Drives.Select(drive => drive.Name.Trim(':', '\\'));
            // With no drives yet there is nothing to reject, so no rejecting regex is passed.
            Regex notMatchCondition = !drives.Any() ? null : new Regex(@"^[" + string.Join(string.Empty, drives) + "]$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

            MsgBoxWPFWrapper.Result res = MsgBoxWPFWrapper.ShowMessage(Messages.GetText("CREATE_DRIVE"), Messages.GetText("ENTER_DRIVE_LETTER"), true, true, new Regex(@"^[A-Z]$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled), Messages.GetText("INPUT_1_LATIN_LETTER"),
                notMatchCondition, Messages.GetText("DRIVE_EXISTS"), null, null, Messages.GetText("MessageBtnCreate"), null);

            if (res.ButtonClicked != MessageBoxResult.OK)
            {
                return;
            }

            // The accepted input is exactly one Latin letter, so index 0 is that letter; "e"
            // becomes 'E'.
            char driveLetter = res.Text.ToUpperInvariant()[0];

            TDirectory dir = diffModel.LocalDrives.CreateDriveNew(driveLetter);

            var treeItem = new TreeViewItemShortNew(dir, null);

            // The drive is added as a new top-level row with no parent.
            TvItemsLocalDrives.Add(treeItem);

            // The new drive row is expanded, marked as included, shown only in the included view
            // and selected.
            treeItem.IsExpanded = true;
            treeItem.IsIncluded = true;
            treeItem.IsVisibleIncl = true;
            treeItem.IsVisibleExcl = false;
            treeItem.IsSelected = true;
        }

        /// <summary>
        /// Writes the selected item out of the model: registry keys and values to a .reg file, a
        /// directory or files to a chosen folder or file. Every entry left in processedFiles after
        /// the copy is reported to the user and logged as a failed copy.
        /// </summary>
        private void Export(object args)
        {
            if (selectedItem == null)
            {
                return;
            }

            var processedFiles = new ObservableCollection<KeyValuePair<TFile, string>>();

            TNode selectedNode = selectedItem.DiffFileNode;

            switch (selectedNode.ItemType)
            {
                case TNode.NodeType.RegistryValue:
                case TNode.NodeType.RegistryKey:
                    var saveFileDialog = new SaveFileDialog
                    {
                        Title = "Please, select target reg file name",
                        CheckPathExists = true,
                        DefaultExt = ".reg",
                        AddExtension = true,
                        Filter = "Registry files|*.reg",
                        FilterIndex = 0,
                        OverwritePrompt = true,
                        ValidateNames = true
                    };
                    bool? result = saveFileDialog.ShowDialog();

                    if (!result.Value)
                    {
                        return;
                    }

                    if (saveFileDialog.FileName != string.Empty)
                    {
                        if (selectedNode is TRegValue)
                        {
                            // With several rows selected, each value visible on the same side
                            // (included or excluded) as the focused row is written to one file.
                            if (SelectedItems != null && SelectedItems.Count > 1)
                            {
                                bool inclExcl = selectedItem.IsVisibleIncl;

                                var selectedTreeViewItemShortNewSelected = SelectedItems.Cast<object>().Select(seleItem => new
                                {
                                    seleItem,
                                    treeviewItemNew = seleItem as TreeViewItemShortNew
                                }).Where(d => d.treeviewItemNew != null && inclExcl ? d.treeviewItemNew.IsVisibleIncl : d.treeviewItemNew.IsVisibleExcl).Select(d => d.treeviewItemNew).ToList();

                                // The writer is handed from one Export call to the next so that
                                // all values go into the same file, and is disposed once after the
                                // loop.
                                StreamWriter sw = null;

                                foreach (TreeViewItemShortNew item in selectedTreeViewItemShortNewSelected)
                                {
                                    sw = (item.DiffFileNode as TRegValue).Export(saveFileDialog.FileName, sw);
                                }

                                if (sw != null)
                                {
                                    sw.Dispose();
                                }
                            }
                            else
                            {
                                (selectedNode as TRegValue).Export(saveFileDialog.FileName, null);
                            }
                        }

                        if (selectedNode is TRegKey)
                        {
                            (selectedNode as TRegKey).Export(saveFileDialog.FileName,
                                selectedItem.IsVisibleIncl ? IncExcl.Incl : IncExcl.Excl, null, false);
                        }
                    }

                    break;
                case TNode.NodeType.Directory:
                    var folderBrowserDialogNew = new System.Windows.Forms.FolderBrowserDialog
                    {
                        Description =
                            Messages.GetText("SELECT_EXPORT_FOLDER"),
                        ShowNewFolderButton = true,
                        RootFolder = Environment.SpecialFolder.MyComputer
                    };
                    folderBrowserDialogNew.ShowDialog();
                    // The dialog result is not checked; an empty SelectedPath is treated as
                    // cancel.
                    if (folderBrowserDialogNew.SelectedPath != string.Empty)
                    {
                        var directory = selectedNode as TDirectory;
                        if (directory != null)
                        {
                            // The side that is copied follows which tree has focus, not the row's
                            // own visibility.
                            directory.CopyTo(folderBrowserDialogNew.SelectedPath, true,
                                processedFiles, InclTreeViewIsFocused ? IncExcl.Incl : IncExcl.Excl, false);
                        }
                    }

                    break;
                case TNode.NodeType.File:
                    // Several selected files are copied into one chosen folder, each keeping its
                    // own file name.
                    if (SelectedItems != null && SelectedItems.Count > 1)
                    {
                        var folderBrowserDialogNewSelectedItems = new System.Windows.Forms.FolderBrowserDialog
                        {
                            Description =
                                Messages.GetText("SELECT_EXPORT_FOLDER"),
                            ShowNewFolderButton = true,
                            RootFolder = Environment.SpecialFolder.MyComputer
                        };
                        folderBrowserDialogNewSelectedItems.ShowDialog();
                        if (folderBrowserDialogNewSelectedItems.SelectedPath != string.Empty)
                        {
                            bool inclExcl = selectedItem.IsVisibleIncl;

                            var selectedTreeViewItemShortNewSelected = SelectedItems.Cast<object>().Select(seleItem => new
                            {
                                seleItem,
                                treeviewItemNew = seleItem as TreeViewItemShortNew
                            }).Where(d => d.treeviewItemNew != null && inclExcl ? d.treeviewItemNew.IsVisibleIncl : d.treeviewItemNew.IsVisibleExcl).Select(d => d.treeviewItemNew).ToList();

                            foreach (TreeViewItemShortNew item in selectedTreeViewItemShortNewSelected)
                            {
                                var selectedNodeNew = item.DiffFileNode as TFile;
                                if (selectedNodeNew != null)
                                {
                                    string saveFilePath = folderBrowserDialogNewSelectedItems.SelectedPath + "\\" + selectedNodeNew.Name;
                                    selectedNodeNew.CopyTo(saveFilePath, true, processedFiles);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A single file is proposed under its own name and extension, taken from
                        // the node's ID.
                        var saveFileDialogNew = new SaveFileDialog
                        {
                            Title = Messages.GetText("SELECT_TARGET_FILENAME"),
                            FileName = ZlpPathHelper.GetFileNameFromFilePath(selectedNode.ID),
                            DefaultExt = ZlpPathHelper.GetExtension(selectedNode.ID),
                            ValidateNames = true,
                            OverwritePrompt = true,
                            DereferenceLinks = false
                        };

                        var resultNew = saveFileDialogNew.ShowDialog();

                        if (!resultNew.Value)
                        {
                            return;
                        }

                        if (string.IsNullOrEmpty(saveFileDialogNew.FileName))
                        {
                            return;
                        }

                        var selectedNodeNew = selectedNode as TFile;
                        if (selectedNodeNew != null)
                        {
                            selectedNodeNew.CopyTo(saveFileDialogNew.FileName, true, processedFiles);
                        }
                    }

                    break;
            }

            if (processedFiles.Count > 0)
            {
                string message;
                // Up to 20 failures are listed one source path per line; above that only the count
                // is shown, e.g. 25 failures give "...: 25 files".
                if (processedFiles.Count <= 20)
                {
                    IEnumerable<string> err = processedFiles.Select(kv => kv.Key.SourcePath);
                    message = Messages.GetText("WAR_FAILEDCP") + ":\n* " + string.Join("\n* ", err.ToArray());
                }
                else
                {
                    message = Messages.GetText("WAR_FAILEDCP") + ": " + processedFiles.Count.ToString(CultureInfo.InvariantCulture) + " " +
                                Messages.GetText("FILES");
                }

                MessageBox.Show(message, Messages.GetText("WAR_FAILEDCP"),
                    MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                Log.Warn(message);
            }
        }

        /// <summary>
        /// Opens the selected item in Explorer or Regedit. For files and directories that no longer
        /// exist on disk it walks up the parent directories to the nearest one that does exist,
        /// falling back to Explorer with no path.
        /// </summary>
        private void JumpTo(object args)
        {
            var proc = new Process();

            if (selectedItem == null)
            {
                return;
            }

            TNode selectedNode = selectedItem.DiffFileNode;

            switch (selectedNode.ItemType)
            {
                case TNode.NodeType.Directory:

                    var directory = selectedNode as TDirectory;
                    if (directory == null)
                    {
                        return;
                    }

                    // Climbs the model's parent chain; for C:\a\b where only C:\a exists, Explorer
                    // opens at C:\a.
                    while (directory != null && !ZlpIOHelper.DirectoryExists(directory.FullPath))
                    {
                        directory = directory.ParentDirectory;
                    }

                    if (directory != null)
                    {
                        proc.StartInfo.FileName = "explorer.exe";
                        proc.StartInfo.Arguments = directory.FullPath;
                    }
                    else
                    {
                        proc.StartInfo.FileName = "explorer.exe";
                        proc.StartInfo.Arguments = string.Empty;
                    }

                    break;

                case TNode.NodeType.File:
                    var file = selectedNode as TFile;
                    if (file == null)
                    {
                        return;
                    }

                    if (ZlpIOHelper.FileExists(file.FullPath))
                    {
                        proc.StartInfo.FileName = "explorer.exe";
                        // The "/select," argument makes Explorer open the containing folder with
                        // the file highlighted.
                        proc.StartInfo.Arguments = "/select," + ZlpPathHelper.GetDirectoryPathNameFromFilePath(file.FullPath) +
                                                    "\\" + ZlpPathHelper.GetFileNameFromFilePath(file.FullPath);
                    }
                    else
                    {
                        directory = file.ParentDirectory;
                        while (directory != null && !ZlpIOHelper.DirectoryExists(directory.FullPath))
                        {
                            directory = directory.ParentDirectory;
                        }

                        if (directory != null)
                        {
                            proc.StartInfo.FileName = "explorer.exe";
                            proc.StartInfo.Arguments = directory.FullPath;
                        }
                        else
                        {
                            proc.StartInfo.FileName = "explorer.exe";
                            proc.StartInfo.Arguments = string.Empty;
                        }
                    }

                    break;

                case TNode.NodeType.RegistryValue:
                case TNode.NodeType.RegistryKey:
                    // Regedit opens at the key stored in its LastKey setting, so that setting is
                    // written first; for a value its parent key is used, since Regedit navigates
                    // to keys only.
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Applets\\Regedit",
                        "Lastkey", selectedNode.ItemType == TNode.NodeType.RegistryValue ? (selectedNode as TRegValue).ParentKey.FullPath : (selectedNode as TRegKey).FullPath,
                        RegistryValueKind.String);
                    // Flushed so the value is written before Regedit starts and reads it.
                    Registry.CurrentUser.Flush();
                    proc.StartInfo.FileName = "regedit.exe";
                    break;
            }

            // Only launched when a case above set a program; other node types start nothing.
            if (!string.IsNullOrEmpty(proc.StartInfo.FileName))
            {
                proc.Start();
            }

            // Close releases the Process object's resources; it does not stop the launched
            // program.
            proc.Close();
        }

        /// <summary>
        /// Syncs the view model's selection with a ListView passed as the command argument.
        /// </summary>
        private void SetSelectedItemInListView(object args)
        {
            var par = args as ListView;
            if (par == null)
            {
                return;
            }

            if (par.SelectedItem != null)
            {
                var selectedNode = par.SelectedItem as TreeViewItemShortNew;

                if (selectedNode == null)
                {
                    return;
                }

                // Only a change of row reassigns the selection and moves focus, so reselecting the
                // same row does nothing.
                if (!ReferenceEquals(SelectedItem, selectedNode))
                {
                    SelectedItem = selectedNode;
                    SetFocusOnItem(args);
                }
            }
            
            // Multiple selection is recorded only for more than one row and only while one of the
            // two trees has focus.
            if (par.SelectedItems.Count > 1)
            {
                if (InclTreeViewIsFocused)
                    SelectedItems = par.SelectedItems;

                if (ExclTreeViewIsFocused)
                    SelectedItems = par.SelectedItems;
            }
        }

        private void SetSelectedBranchItem(object args)
        {
        }

        /// <summary>
        /// Sets SelectedItem from the command argument when it is a tree row; null or other types
        /// leave the selection unchanged.
        /// </summary>
        private void SetSelectedItem(object args)
        {
            if (args != null)
            {
                var selItem = args as TreeViewItemShortNew;

                if (selItem == null)
                {
                    return;
                }

                SelectedItem = selItem;  
            }
        }

        /// <summary>
        /// Wraps each top-level directory in a root tree row (no parent), keeping input order.
        /// </summary>
        private DispatchedObservableCollection<TreeViewItemShortNew> GetFileTreeViewItemsFromModel(
            IEnumerable<TDirectory> dirs)
        {
            var dispDirs = new DispatchedObservableCollection<TreeViewItemShortNew>();

            foreach (TDirectory dir in dirs)
            {
                dispDirs.Add(new TreeViewItemShortNew(dir, null));
            }

            return dispDirs;
        }

        /// <summary>
        /// Same as the file variant, but for top-level registry keys.
        /// </summary>
        private DispatchedObservableCollection<TreeViewItemShortNew> GetRegistryTreeViewItemsFromModel(
            IEnumerable<TRegKey> keys)
        {
            var dispKeys = new DispatchedObservableCollection<TreeViewItemShortNew>();

            foreach (TRegKey var in keys)
            {
                dispKeys.Add(new TreeViewItemShortNew(var, null));
            }

            return dispKeys;
        }

        /// <summary>
        /// Flattens a tree into list-view rows by collecting every registry-value row depth-first;
        /// other rows only contribute through their children, so keys themselves never appear. An
        /// empty input gives an empty collection.
        /// </summary>
        private DispatchedObservableCollection<TreeViewItemShortNew> GetRegistryListViewItemsFromModel(
            IEnumerable<TreeViewItemShortNew> items)
        {
            var val = new DispatchedObservableCollection<TreeViewItemShortNew>();

            foreach (TreeViewItemShortNew item in items)
            {
                if (item.DiffFileNode.ItemType == TNode.NodeType.RegistryValue)
                {
                    val.Add(item);
                }
                else if (item.Children != null)
                {
                    val.AddRange(GetRegistryListViewItemsFromModel(item.Children));
                }
            }

            return val;
        }

        /// <summary>
        /// Flattens a tree to its file rows depth-first, the same way as the registry variant;
        /// directory rows are skipped but searched.
        /// </summary>
        private DispatchedObservableCollection<TreeViewItemShortNew> GetFileListViewItemsFromTree(
            IEnumerable<TreeViewItemShortNew> items)
        {
            var val = new DispatchedObservableCollection<TreeViewItemShortNew>();

            foreach (TreeViewItemShortNew item in items)
            {
                if (item.DiffFileNode.ItemType == TNode.NodeType.File)
                {
                    val.Add(item);
                }
                else if (item.Children != null)
                {
                    val.AddRange(GetFileListViewItemsFromTree(item.Children));
                }
            }

            return val;
        }

        /// <summary>
        /// Opens a project from the recent list; a null or non-string argument is ignored, and a
        /// path that no longer exists shows a message instead.
        /// </summary>
        private void OpenRecentProject(object args)
        {
            string projectPath = args as string;

            if (projectPath == null)
            {
                return;
            }

            if (!ZlpIOHelper.FileExists(projectPath))
            {
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"), Messages.GetText("ProjectFileNotFoundText"), false,
                    false, null, null, null, null, null, null, null, null);
                return;
            }

            OpenPackageByPath(projectPath);
        }

        /// <summary>
        /// Expands rows from depth level down to maxLevel - 1. With maxLevel 2 and level 0 the
        /// roots and their children are expanded but grandchildren are not; maxLevel &lt;= level
        /// expands nothing.
        /// </summary>
        private void ExpandTreeView(IEnumerable<TreeViewItemShortNew> items, int maxLevel, int level)
        {
            if (maxLevel <= level)
            {
                return;
            }

            foreach (TreeViewItemShortNew item in items)
            {
                item.IsExpanded = true;

                if (item.Children != null)
                {
                    ExpandTreeView(item.Children, maxLevel, level + 1);
                }
            }
        }

        /// <summary>
        /// Backs one filter check box in a list-view header. A header named "All" holds its sibling
        /// headers in list; the others have a null list and map onto one Incl or Excl flag of the
        /// CreateMSINew wrapper.
        /// </summary>
        public class HeaderCheckBoxWrapper : INotifyPropertyChanged
        {
            private IEnumerable<HeaderCheckBoxWrapper> list;

            private string operationName;

            private bool isVisible;

            /// <summary>
            /// Nullable so the header can show no number at all as well as zero.
            /// </summary>
            private int? count;

            /// <summary>
            /// Filters start checked, meaning every change type is shown.
            /// </summary>
            private bool isChecked = true;

            public HeaderCheckBoxWrapper(IEnumerable<HeaderCheckBoxWrapper> list, string operationName)
            {
                this.list = list;
                this.operationName = operationName;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public int? Count
            {
                get
                {
                    return count;
                }

                set 
                {
                    // Notifies only on a real change, so setting the same value raises no event.
                    if (value != count)
                    {
                        count = value;
                        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                    }
                }
            }

            public bool IsVisible
            {
                get
                {
                    return isVisible;
                }

                set
                {
                    if (value != isVisible)
                    {
                        isVisible = value;
                        OnPropertyChanged(new PropertyChangedEventArgs("IsVisible"));
                    }
                }
            }

            public bool IsChecked
            {
                get
                {
                    return isChecked;
                }

                set
                {
                    if (value != isChecked)
                    {
                        isChecked = value;

                        // The "All" header sets each sibling's backing field directly and raises
                        // their events, so the siblings' own setters, and their filtering, do not
                        // run once per sibling.
                        if (Name.Equals("All"))
                        {
                            foreach (HeaderCheckBoxWrapper header in list)
                            {
                                header.isChecked = value;
                                header.OnPropertyChanged(new PropertyChangedEventArgs("IsChecked"));
                            }
                        }

                        OnPropertyChanged(new PropertyChangedEventArgs("IsChecked"));
                        // Filtering runs on the CreateMSINew wrapper from the pool; if it is not
                        // available only the check box state changes.
                        var wrapper = Pools.GetWrapper(FormName.CreateMSINew) as CreateMSINewWrapper;

                        if (wrapper != null)
                        {
                            if (operationName.Equals("Incl"))
                            {
                                wrapper.ListViewFiltering(true, false);
                            }

                            if (operationName.Equals("Excl"))
                            {
                                wrapper.ListViewFiltering(false, true);
                            }

                            // Only the single headers (null list) write a flag; "Modified" maps
                            // onto the IsCheckUpdated flags.
                            if (list == null && Name.Equals("Created"))
                            {
                                if (operationName.Equals("Incl"))
                                {
                                    wrapper.IsCheckCreatedIncl = isChecked;
                                }

                                if (operationName.Equals("Excl"))
                                {
                                    wrapper.IsCheckCreatedExcl = isChecked;
                                }
                            }

                            if (list == null && Name.Equals("Modified"))
                            {
                                if (operationName.Equals("Incl"))
                                {
                                    wrapper.IsCheckUpdatedIncl = isChecked;
                                }

                                if (operationName.Equals("Excl"))
                                {
                                    wrapper.IsCheckUpdatedExcl = isChecked;
                                }
                            }

                            if (list == null && Name.Equals("Deleted"))
                            {
                                if (operationName.Equals("Incl"))
                                {
                                    wrapper.IsCheckDeletedIncl = isChecked;
                                }

                                if (operationName.Equals("Excl"))
                                {
                                    wrapper.IsCheckDeletedExcl = isChecked;
                                }
                            }
                        }
                    }
                }
            }

            public string Name { get; set; }

            /// <summary>
            /// Goes through the setter, so filtering runs only if the box was unchecked.
            /// </summary>
            public void ClearFilter()
            {
                IsChecked = true;
            }

            /// <summary>
            /// Public so the "All" header can raise the event on its siblings.
            /// </summary>
            public void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, e);
                }
            }
        }

        public partial class Header : INotifyPropertyChanged
        {
            /// <summary>
            /// Flags for whether the included and excluded columns are currently filtered, plus the
            /// current sort direction.
            /// </summary>
            private bool isFilteredIncl;

            private bool isFilteredExcl;

            private SortDirectionType sortDirection;

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
