/*
 * Backs the tree and list panes of the MSI creation screen, which show the captured differences
 * (files, folders, registry keys and values) as TreeViewItemShortNew items wrapping TNode model
 * nodes. HeaderCheckBoxWrapper holds one column-header filter checkbox; changing it re-runs
 * ListViewFiltering on the pooled CreateMSIWrapper_v3_0 and mirrors the Created/Modified/Deleted
 * state into that wrapper's flags. The command handlers act on the shared SelectedItem and
 * SelectedItems: creating folders and drives in the model and tree, exporting nodes to disk or
 * .reg files, and opening Explorer or Regedit at a node. The helper methods build root item
 * collections, flatten trees into list-view rows, and expand trees to a set depth.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using BusinessLayer;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using BusinessLayer.DiffModel;
using BusinessLayer.Snapshots;
using BusinessLayer.TreeProcessing;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using MessageBox = System.Windows.Forms.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using ListView = System.Windows.Controls.ListView;
using System.Diagnostics;
using Microsoft.Win32;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public partial class CreateMSIWrapper_v3_0 : BasicWrapper
    {
        #region Filter HeaderCheckBox Classes

        /// <summary>
        /// One checkbox in a filter header for the include ("Incl") or exclude ("Excl") pane. An
        /// "All" box gets the sibling list so that it can drive them. Individual boxes are built
        /// with a null list and push their state to the wrapper's IsCheck* flags.
        /// </summary>
        public class HeaderCheckBoxWrapper : INotifyPropertyChanged
        {
            /// <summary>
            /// The list is read only when Name is "All". The operationName decides which pane
            /// ListViewFiltering refreshes and which IsCheck*Incl or IsCheck*Excl flag is written;
            /// values other than "Incl" or "Excl" trigger neither.
            /// </summary>
            public HeaderCheckBoxWrapper(IEnumerable<HeaderCheckBoxWrapper> list, string operationName)
            {
                this.list = list;
                this.operationName = operationName;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Nullable, so a header can have no count at all rather than zero. Change notification
            /// fires only on a real change.
            /// </summary>
            public int? Count
            {
                get
                {
                    return count;
                }
                set
                {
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

            /// <summary>
            /// Changing the value updates this box, cascades it when Name is "All", re-filters the
            /// matching pane, and then copies the state into the wrapper flag for the named change
            /// type. Setting the current value again does nothing at all, including no
            /// re-filtering.
            /// </summary>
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

                        // For "All", the siblings' backing fields are written directly and each
                        // raises its own notification. This bypasses their setters, so the loop
                        // does not start one ListViewFiltering pass per sibling; the single pass
                        // below covers them all.
                        if (Name.Equals("All"))
                        {
                            foreach (HeaderCheckBoxWrapper item in list)
                            {
                                item.isChecked = value;
                                item.OnPropertyChanged(new PropertyChangedEventArgs("IsChecked"));
                            }
                        }
                        OnPropertyChanged(new PropertyChangedEventArgs("IsChecked"));

                        // The screen wrapper is looked up from the shared pool on every change
                        // instead of being held by the checkbox. If the pool has no such wrapper,
                        // only the local state and notifications change.
                        CreateMSIWrapper_v3_0 createMSIWrapper = Pools.GetWrapper(FormName.CreateMSI_v3_0)
                                                                  as CreateMSIWrapper_v3_0;

                        if (createMSIWrapper != null)
                        {
                            if (operationName.Equals("Incl"))
                            {
                                createMSIWrapper.ListViewFiltering(true, false);
                            }
                            if (operationName.Equals("Excl"))
                            {
                                createMSIWrapper.ListViewFiltering(false, true);
                            }
                            // Only the individual boxes, which have a null list, mirror into the
                            // wrapper flags. CreateFolder and TreeViewItemShortNewVisible later
                            // read those flags, for example IsCheckCreatedIncl, to decide the
                            // visibility of new items.
                            if (list == null && Name.Equals("Created"))
                            {
                                if (operationName.Equals("Incl"))
                                {
                                    createMSIWrapper.IsCheckCreatedIncl = isChecked;
                                }
                                if (operationName.Equals("Excl"))
                                {
                                    createMSIWrapper.IsCheckCreatedExcl = isChecked;
                                }
                            }
                            if (list == null && Name.Equals("Modified"))
                            {
                                if (operationName.Equals("Incl"))
                                {
                                    createMSIWrapper.IsCheckUpdatedIncl = isChecked;
                                }
                                if (operationName.Equals("Excl"))
                                {
                                    createMSIWrapper.IsCheckUpdatedExcl = isChecked;
                                }
                            }
                            if (list == null && Name.Equals("Deleted"))
                            {
                                if (operationName.Equals("Incl"))
                                {
                                    createMSIWrapper.IsCheckDeletedIncl = isChecked;
                                }
                                if (operationName.Equals("Excl"))
                                {
                                    createMSIWrapper.IsCheckDeletedExcl = isChecked;
                                }

                            }
                        }
                    }
                }
            }

            public string Name { get; set; }

            /// <summary>
            /// Resets the box to checked. Side effects such as re-filtering happen only if it was
            /// unchecked, because the setter ignores unchanged values.
            /// </summary>
            public void ClearFilter()
            {
                IsChecked = true;
            }

            /// <summary>
            /// Public so that an "All" box can raise the notification on its siblings after writing
            /// their fields directly.
            /// </summary>
            public void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, e);
                }
            }

            bool isChecked = true;
            IEnumerable<HeaderCheckBoxWrapper> list;
            private string operationName;
            private bool isVisible;
            private int? count;
        }

        public partial class Header : INotifyPropertyChanged
        {
            bool isFilteredIncl;
            bool isFilteredExcl;
            SortDirectionType sortDirection;

            PropertyChangedEventHandler kl;
        }
        #endregion

        #region Events

        /// <summary>
        /// Adds a new folder to the model under the selected node and shows it in the tree. In
        /// list-view mode the user picks a parent from a list of folder paths built from the
        /// selection. In tree mode the user types a name for the selected folder, or for the parent
        /// folder when a file is selected. Returns without changes when nothing is selected or any
        /// dialog is cancelled.
        /// </summary>
        private void CreateFolder(object args)
        {
            if (SelectedItem == null)
            {
                return;
            }

            TNode node = SelectedItem.DiffFileNode;
            string folderName; 
            TreeViewItemShortNew itemToExpand = null;
            string title;
            IEnumerable<string> folderNames;
            // List-view rows are flat, so the selected row cannot serve as the parent. The target
            // directory is chosen in a separate dialog and then located again in the model and in
            // the local-drives tree.
            if (ListViewIsChecked)
            {
                folderNames = CreateListOfFolderPaths(SelectedItem);
                if (folderNames == null)
                {
                    return;
                }

                var createDirectoryForListViewWrapper = Pools.GetWrapper(FormName.CreateDirectoryForListView) as CreateDirectoryForListViewWrapper;
                if (createDirectoryForListViewWrapper == null)
                {
                    return;
                }
                // The validation pattern trims the outer whitespace and rejects names that start
                // or end with a dot or a space. For example "abc" and "a" pass, while ".abc" and
                // "abc." fail. The second pattern rejects path separators, wildcard characters,
                // quotes, angle brackets, the pipe and the control characters 0x00–0x1F.
                createDirectoryForListViewWrapper.Initialize(
                    buttonText: null,
                    pathCollection: folderNames,
                    defaultPath: ZlpPathHelper.GetDirectoryPathNameFromFilePath(node.FullPath), 
                    result: null,
                    title: null,
                    regexValid: new Regex("^\\s*(([^\\.\\s].*[^\\.\\s])|([^\\.\\s]))\\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
                    invalidCharacters: new Regex(@"[\\/:\*\?""<>\|\x00\x01\x02\x03\x04\x05\x06\x07\x08\x09\x0A\x0B\x0C\x0D\x0E\x0F\x10\x11\x12\x13\x14\x15\x16\x17\x18\x19\x1A\x1B\x1C\x1D\x1E\x1F]", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase));

                Pools.Show(FormName.CreateDirectoryForListView);

                // The outcome is read from the static Result of CreateDirectoryForListViewWrapper,
                // not from the instance that was initialised above.
                if (CreateDirectoryForListViewWrapper.Result == MessageBoxResult.Cancel)
                {
                    return;
                }

                folderName = createDirectoryForListViewWrapper.Input;
                // The dialog returns a path string, which is resolved back to a model node.
                // itemToExpand is the matching tree item, so the new child is added in the tree
                // pane even though the command started from the list.
                node = diffModel.LocalDrives.FindDirectoryByPath(createDirectoryForListViewWrapper.SelectedItem);
                string fullPath = node.FullPath;
                itemToExpand = FindItemInTreeByPath(fullPath, TvItemsLocalDrives);
            }
            else
            {
                // A directory is used as the target itself; for a file, the folder that contains
                // it is shown in the prompt.
                string inPath = node.ItemType == TNode.NodeType.Directory ? node.FullPath : ZlpPathHelper.GetDirectoryPathNameFromFilePath(node.FullPath);
                var regExpValid = new Regex(@"^\s*(([^\.\s].*[^\.\s])|([^\.\s]))\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                
                var regExpInvalidChars = new Regex(@"[\\/:\*\?""<>\|\x00\x01\x02\x03\x04\x05\x06\x07\x08\x09\x0A\x0B\x0C\x0D\x0E\x0F\x10\x11\x12\x13\x14\x15\x16\x17\x18\x19\x1A\x1B\x1C\x1D\x1E\x1F]", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                title = Messages.GetText("CREATE_FOLDER");
                var result = MsgBoxWPFWrapper.ShowMessage(
                    title,
                    string.Format("{0} {1} \n '{2}' {3}",Messages.GetText("ENTER_FOLDER_NAME"), Messages.GetText("TO_CREATE_IT_IN"), inPath,
                    SelectedItem.Parent == null ? "drive" : ("\n folder")),
                    true, 
                    true,
                    regExpValid,
                    Messages.GetText("NON_VALID_FOLDER_NAME"),
                    regExpInvalidChars,
                    Messages.GetText("FORBIDDEN_CHARACTERS"),
                    null,
                    null,
                    Messages.GetText("MessageBtnCreate"));
                
                if (result.ButtonClicked != MessageBoxResult.OK)
                {
                    return;
                }
                // The validation pattern allows leading and trailing whitespace, so the name is
                // trimmed before it is used.
                folderName = result.Text.Trim();
                itemToExpand = SelectedItem;
            }

            // In list-view mode the resolved model node is used, not the tree item's node. In tree
            // mode the two are the same node.
            TNode nodeToExpand = itemToExpand.DiffFileNode;
            if (ListViewIsChecked)
            {
                nodeToExpand = node;
            }
            
            TDirectory parentDirectory;
            // A file cannot hold folders. The folder is created in the file's parent directory,
            // and the tree item moves up one level to match.
            if (nodeToExpand.ItemType == TNode.NodeType.File)
            {
                var file = nodeToExpand as TFile;
                if (file == null)
                {
                    return;
                }

                parentDirectory = file.ParentDirectory;
                itemToExpand = itemToExpand.Parent;
            }
            else
            {
                parentDirectory = nodeToExpand as TDirectory;
            }

            if (parentDirectory == null)
            {
                return;
            }

            var diff = new TDirectory(folderName);
            // AddDirectory returns the directory that is actually in the model. Its ID is used
            // next to drop any tree child that already has that ID, compared case-insensitively,
            // so the tree never shows the same folder twice.
            var newDir = parentDirectory.AddDirectory(diff);

            var item = new TreeViewItemShortNew(newDir, itemToExpand);
            itemToExpand.Children.Remove(itemToExpand.Children.FirstOrDefault(t=>t.DiffFileNode.ID.Equals(newDir.ID, StringComparison.OrdinalIgnoreCase)));
            itemToExpand.Children.Add(item);

            // The new folder is selected and marked as included, and its visibility then follows
            // the current Created/Modified/Deleted include filters.
            item.SelectAndInclude();

            item.TreeViewItemShortNewVisible(
                isCreatedIncl:IsCheckCreatedIncl,
                isUpdatedIncl:IsCheckUpdatedIncl,
                isDeletedIncl:IsCheckDeletedIncl);

            // The new folder can be an install location, so the application-wide list of install
            // directories is rebuilt.
            ApplicationWrapper.RefreshInstallDirList();
        }
        
        /// <summary>
        /// Asks for a drive letter, creates the drive root in the model, and adds it as a new root
        /// item in the local-drives tree, expanded, included and selected.
        /// </summary>
        private void CreateDrive(object args)
        {
            // Existing drive names such as "C:\" are reduced to their letter "C" by trimming ':'
            // and '\'.
            IEnumerable<string> names = diffModel.LocalDrives.Drives.Select(drive => drive.Name.Trim(':', '\\'));
            // With drives C and D this builds "^[CD]$". It goes into the slot where CreateFolder
            // passes its forbidden-character pattern, together with the DRIVE_EXISTS message, so
            // an existing letter is rejected. It is null when the model has no drives yet.
            Regex regE = !names.Any() ? null : new Regex("^[" + string.Join(string.Empty, names) + "]$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

            var title = Messages.GetText("CREATE_DRIVE");
            var result = MsgBoxWPFWrapper.ShowMessage(
                title,
                Messages.GetText("ENTER_DRIVE_LETTER"),
                true,
                true,
                new Regex(@"^[A-Z]$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
                Messages.GetText("INPUT_1_LATIN_LETTER"),
                regE,
                Messages.GetText("DRIVE_EXISTS"),null,null, Messages.GetText("MessageBtnCreate"));

            if (result.ButtonClicked != MessageBoxResult.OK)
            {
                return;
            }

            // The input pattern allows exactly one Latin letter in either case, so "e" becomes the
            // drive 'E'.
            char letter = result.Text.ToUpperInvariant()[0];

            TDirectory newDriveDir = diffModel.LocalDrives.CreateDriveNew(letter);
            // Tells the shortcut tab that drive availability may have changed, so it can refresh
            // anything bound to IsAnyShortcutDrive.
            ShortcutTabWrapper.OnPropertyChanged("IsAnyShortcutDrive");
            var diff = new TreeViewItemShortNew(newDriveDir, null);
            TvItemsLocalDrives.Add(diff);
            diff.IsExpanded = true;
            diff.IsIncluded = true;
            diff.IsVisibleIncl = true;
            // A new drive is shown only in the include pane.
            diff.IsVisibleExcl = false;
            diff.IsSelected = true;
        }

        /// <summary>
        /// Writes the selected node out of the model. Registry keys and values go to a .reg file,
        /// and directories and files are copied to a folder or file path the user picks. Any
        /// file-copy failures gathered in allError are reported at the end.
        /// </summary>
        private void Export(object args)
        {
            if (selectedItem == null)
            {
                return;
            }

            TNode diff = selectedItem.DiffFileNode;
            var allError = new ObservableCollection<KeyValuePair<TFile, string>>();

            switch (diff.ItemType)
            {
                case TNode.NodeType.RegKey:
                case TNode.NodeType.RegValue:
                    {
                        var exportDialog = new SaveFileDialog
                            {
                                Title = "Please, select target reg file name",
                                CheckPathExists = true,
                                DefaultExt = ".reg",
                                AddExtension = true,
                                Filter = "Registry files|*.reg",
                                FilterIndex = 0,
                                OverwritePrompt = true,
                                ValidateNames = true,
                            };

                        // A cancelled dialog returns false, and a null result is treated as false
                        // too, so nothing is exported.
                        if (exportDialog.ShowDialog().GetValueOrDefault() == false)
                        {
                            break;
                        }

                        if (exportDialog.FileName != string.Empty)
                        {
                            if (diff as TRegValue != null)
                            {
                                // With several values selected, one StreamWriter is passed through
                                // each Export call so that all values end up in a single .reg
                                // file. The writer is closed once, after the last value.
                                if (SelectedItems != null && SelectedItems.Count > 1)
                                {
                                    var inclExcl = selectedItem.IsVisibleIncl;
                                    
                                    // Selected entries are filtered by IsVisibleIncl or
                                    // IsVisibleExcl, depending on whether the focused item is
                                    // visible in the include pane.
                                    var setItems = SelectedItems.Cast<Object>()
                                        .Select(seleItem => new { myT = seleItem, rData = seleItem as TreeViewItemShortNew })
                                        .Where(d => d.rData != null && inclExcl ? d.rData.IsVisibleIncl : d.rData.IsVisibleExcl)
                                        .Select(d => d.rData)
                                        .ToList();

                                    StreamWriter streamWriter = null;
                                    foreach (var setItem in setItems)
                                    {
                                        streamWriter = (((TRegValue)setItem.DiffFileNode).Export(exportDialog.FileName, streamWriter));
                                    }
                                    if (streamWriter != null)
                                    {
                                        streamWriter.Close();
                                    }
                                }
                                else
                                {
                                    ((TRegValue)diff).Export(exportDialog.FileName);
                                }
                            }
                            // A key is exported with only the include-side or exclude-side
                            // contents, chosen by the pane in which the selected item is visible.
                            if (diff as TRegKey != null)
                            {
                                ((TRegKey)diff).Export(exportDialog.FileName, 
                                    selectedItem.IsVisibleIncl 
                                    ? IncExcl.Include 
                                    : IncExcl.Exclude);
                            }
                        }
                        break;
                    }

                case TNode.NodeType.Directory:
                    var folderBrowser = new FolderBrowserDialog
                    {
                        Description = Messages.GetText("SELECT_EXPORT_FOLDER"),
                        ShowNewFolderButton = true,
                        RootFolder = Environment.SpecialFolder.MyComputer
                    };

                    // The dialog result is not checked. A cancelled dialog is detected through an
                    // empty SelectedPath instead.
                    folderBrowser.ShowDialog();

                    if (folderBrowser.SelectedPath != string.Empty)
                    {
                        TDirectory dir = diff as TDirectory;
                        if (dir != null)
                        {
                            // The directory is copied into the chosen folder. The include or
                            // exclude side is chosen by which tree has focus, and files that fail
                            // to copy are added to allError instead of stopping the export.
                            dir.CopyTo(folderBrowser.SelectedPath, true, allError, InclTreeViewIsFocused ? IncExcl.Include : IncExcl.Exclude);
                        }
                    }
                    break;

                case TNode.NodeType.File:
                    // With several files selected, each one is copied into one chosen folder under
                    // its own name. A later file with the same name overwrites the earlier copy.
                    if (SelectedItems != null && SelectedItems.Count > 1)
                    {
                        var folderBrowser2 = new FolderBrowserDialog()
                        {
                            Description = Messages.GetText("SELECT_EXPORT_FOLDER"),
                            ShowNewFolderButton = true,
                            RootFolder = Environment.SpecialFolder.MyComputer
                        };

                        folderBrowser2.ShowDialog();

                        if (folderBrowser2.SelectedPath != string.Empty)
                        {
                            var inclExcl = selectedItem.IsVisibleIncl;
                            var setItems = SelectedItems.Cast<Object>()
                                .Select(seleItem => new { myT = seleItem, rData = seleItem as TreeViewItemShortNew })
                                .Where(d => d.rData != null && inclExcl ? d.rData.IsVisibleIncl : d.rData.IsVisibleExcl)
                                .Select(d => d.rData)
                                .ToList();

                            foreach (var setItem in setItems)
                            {
                                var item = setItem.DiffFileNode as TFile;
                                if (item != null)
                                {
                                    var destPath = folderBrowser2.SelectedPath
                                        + "\\"
                                        + item.Name;
                                    item.CopyTo(destPath, true, allError);
                                }
                            }
                        }
                    }
                    else
                    {
                        var saveFileDialog = new SaveFileDialog
                        {
                            Title = Messages.GetText("SELECT_TARGET_FILENAME"),
                            FileName = ZetaLongPaths.ZlpPathHelper.GetFileNameFromFilePath(diff.ID),
                            DefaultExt = ZetaLongPaths.ZlpPathHelper.GetExtension(diff.ID),
                            ValidateNames = true,
                            OverwritePrompt = true,
                            DereferenceLinks = false
                        };

                        if (saveFileDialog.ShowDialog().Value == false)
                        {
                            return;
                        }

                        if (string.IsNullOrEmpty(saveFileDialog.FileName))
                        {
                            return;
                        }

                        TFile file = diff as TFile;
                        if (file != null)
                        {
                            file.CopyTo(saveFileDialog.FileName, true, allError);
                        }
                    }
                    break;
            }

            // Up to 20 failures are listed by source path, one per line. Above that, only the
            // count is shown, for example "…: 35 files", so the box stays readable.
            if (allError.Count > 0)
            {
                string message;

                if (allError.Count <= 20)
                {
                    var filesWithError = allError.Select(err => err.Key.SourcePath);
                    message = Messages.GetText("WAR_FAILEDCP") + ":\n" + "* " + string.Join("\n* ", filesWithError.ToArray());
                }
                else
                {
                    message = Messages.GetText("WAR_FAILEDCP") + ": " + allError.Count.ToString(CultureInfo.InvariantCulture) + " " + Messages.GetText("FILES");
                }

                MessageBox.Show(message, Messages.GetText("WAR_FAILEDCP"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Log.Warn(message);
            }
        }

        /// <summary>
        /// Opens the selected node outside the application. Folders and files open in Explorer at
        /// the nearest path that still exists on disk, and registry nodes open in Regedit at the
        /// key.
        /// </summary>
        private void JumpTo(object args)
        {
            var explorerProgram = new Process();

            if (selectedItem == null)
            {
                return;
            }

            TNode diff = selectedItem.DiffFileNode;

            switch (diff.ItemType)
            {
                case TNode.NodeType.Directory:
                    TDirectory dir = diff as TDirectory;
                    if (dir == null)
                    {
                        return;
                    }
                    // The model can hold folders that do not exist on disk, such as ones created
                    // with CreateFolder. The loop walks up to the nearest existing ancestor. If
                    // none exists, Explorer opens with no arguments.
                    while (dir != null && !ZlpIOHelper.DirectoryExists(dir.FullPath))
                    {
                        dir = dir.ParentDirectory;
                    }
                    if (dir != null)
                    {
                        explorerProgram.StartInfo.FileName = "explorer.exe";
                        explorerProgram.StartInfo.Arguments = "\"" + dir.FullPath + "\"";
                    }
                    else
                    {
                        explorerProgram.StartInfo.FileName = "explorer.exe";
                        explorerProgram.StartInfo.Arguments = string.Empty;
                    }

                    break;

                case TNode.NodeType.File:
                    TFile file = diff as TFile;
                    if (file == null)
                    {
                        return;
                    }

                    // "/select," makes Explorer open the folder with the file highlighted. A
                    // missing file falls back to its nearest existing folder.
                    if (ZlpIOHelper.FileExists(file.FullPath))
                    {
                        explorerProgram.StartInfo.FileName = "explorer.exe";
                        explorerProgram.StartInfo.Arguments = @"/select,""" + ZlpPathHelper.GetDirectoryPathNameFromFilePath(file.FullPath) +
                                                @"\" + ZlpPathHelper.GetFileNameFromFilePath(file.FullPath) + "\"";
                    }
                    else
                    {
                        dir = file.ParentDirectory;
                        while (dir != null && !ZlpIOHelper.DirectoryExists(dir.FullPath))
                        {
                            dir = dir.ParentDirectory;
                        }
                        if (dir != null)
                        {
                            explorerProgram.StartInfo.FileName = "explorer.exe";
                            explorerProgram.StartInfo.Arguments = "\"" + dir.FullPath + "\"";
                        }
                        else
                        {
                            explorerProgram.StartInfo.FileName = "explorer.exe";
                            explorerProgram.StartInfo.Arguments = string.Empty;
                        }
                    }
                    break;

                case TNode.NodeType.RegKey:
                case TNode.NodeType.RegValue:
                    // Regedit opens at the key stored in its LastKey setting under
                    // HKEY_CURRENT_USER, so that setting is written before Regedit starts. For a
                    // value, the path of its parent key is used.
                    Microsoft.Win32.Registry.SetValue(
                        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Applets\Regedit",
                        "Lastkey",
                        diff.ItemType == TNode.NodeType.RegValue 
                        ? ((TRegValue)diff).ParentKey.FullPath 
                        : ((TRegKey)diff).FullPath, 
                        RegistryValueKind.String);
                    // The key is flushed so that the value is on disk before regedit.exe starts
                    // and reads it.
                    Microsoft.Win32.Registry.CurrentUser.Flush();

                    explorerProgram.StartInfo.FileName = "regedit.exe";
                    break;
            }

            // FileName stays empty for node types the switch does not handle, and no process is
            // started then. Close releases the Process object either way.
            if (!string.IsNullOrEmpty(explorerProgram.StartInfo.FileName))
            {
                explorerProgram.Start();
            }
            explorerProgram.Close();
        }

        /// <summary>
        /// Syncs the list view selection into SelectedItem and SelectedItems, which the other
        /// commands read.
        /// </summary>
        private void SetSelectedItemInListView(object args)
        {
            var listView = args as ListView;
            if (listView == null) return;

            if (listView.SelectedItem != null)
            {
                var node = listView.SelectedItem as TreeViewItemShortNew;
                if (node == null)
                {
                    return;
                }

                // Focus is moved only when the selection actually changes, so clicking an item
                // that is already selected does not move focus again.
                if (!ReferenceEquals(SelectedItem, node))
                {
                    SelectedItem = node;
                    SetFocusOnItem(args);
                }
            }

            // A multi-selection is stored only while one of the two tree panes has focus, so
            // SelectedItems keeps its previous value otherwise.
            if (listView.SelectedItems.Count > 1)
            {
                if (InclTreeViewIsFocused)
                {
                    SelectedItems = listView.SelectedItems;
                }

                if (ExclTreeViewIsFocused)
                {
                    SelectedItems = listView.SelectedItems;
                }
            }

        }

        private void SetSelectedBranchItem(object args)
        {
        }
        
        /// <summary>
        /// Command target for tree selection. A null argument, or one that is not a
        /// TreeViewItemShortNew, leaves SelectedItem unchanged.
        /// </summary>
        private void SetSelectedItem(object args)
        {
            if (args != null)
            {
                var node = args as TreeViewItemShortNew;
                if (node == null)
                {
                    return;
                }
                SelectedItem = node;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Wraps each top-level directory as a root tree item with no parent. The
        /// TreeViewItemShortNew constructor takes the node and its parent item.
        /// </summary>
        private DispatchedObservableCollection<TreeViewItemShortNew> GetFileTreeViewItemsFromModel(IEnumerable<TDirectory> dirs)
        {
            var items = new DispatchedObservableCollection<TreeViewItemShortNew>();
            foreach (var dir in dirs)
            {
                items.Add(new TreeViewItemShortNew(dir, null));
            }
            return items;
        }

        /// <summary>
        /// Registry counterpart of the method above, with one parentless root item per top-level
        /// key.
        /// </summary>
        private DispatchedObservableCollection<TreeViewItemShortNew> GetRegistryTreeViewItemsFromModel(IEnumerable<TRegKey> keys)
        {
            var items = new DispatchedObservableCollection<TreeViewItemShortNew>();
            foreach (var key in keys)
            {
                items.Add(new TreeViewItemShortNew(key, null));
            }
            return items;
        }

        /// <summary>
        /// Для списочного варианта GetRegistryListViewItemsFromModel
        /// </summary>
        private DispatchedObservableCollection<TreeViewItemShortNew> GetRegistryListViewItemsFromModel(IEnumerable<TreeViewItemShortNew> items)
        {
            // Flattens the tree depth-first and keeps only RegValue items; keys are left out and
            // only their children are visited. For example, key A holding value v1 and subkey B
            // holding v2 gives the rows [v1, v2], in child order. The items are reused, not
            // copied.
            var newItems = new DispatchedObservableCollection<TreeViewItemShortNew>();
            foreach (var item in items)
            {
                if (item.DiffFileNode.ItemType == TNode.NodeType.RegValue)
                {
                    newItems.Add(item);
                }
                else
                {
                    if (item.Children != null)
                    {
                        newItems.AddRange(GetRegistryListViewItemsFromModel(item.Children));
                    }
                }
            }
            return newItems;
        }

        /// <summary>
        /// Для списочного варианта GetFileListViewItemsFromTree
        /// </summary>
        private DispatchedObservableCollection<TreeViewItemShortNew> GetFileListViewItemsFromTree(IEnumerable<TreeViewItemShortNew> items)
        {
            // Same flattening for the file tree: only File items are kept, and directories are
            // walked into. Items are added in depth-first, child order.
            var newItems = new DispatchedObservableCollection<TreeViewItemShortNew>();
            foreach (var item in items)
            {
                if (item.DiffFileNode.ItemType == TNode.NodeType.File)
                {
                    newItems.Add(item);
                }
                else
                {
                    if (item.Children != null)
                    {
                        newItems.AddRange(GetFileListViewItemsFromTree(item.Children));
                    }
                }
            }
            return newItems;
        }
        #endregion

        /// <summary>
        /// Opens a project from the recent list by its path. A path that is no longer on disk shows
        /// an information message and opens nothing.
        /// </summary>
        private void OpenRecentProject(object args)
        {
            var item = args as string;
            if (item == null)
            {
                return;
            }

            if (!ZlpIOHelper.FileExists(item))
            {
                MsgBoxWPFWrapper.ShowMessage(Messages.GetText("APP_NAME"),
                    Messages.GetText("ProjectFileNotFoundText"),
                    false,
                    false,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null);
                return;
            }
            OpenPackageByPath(item);
        }

        /// <summary>
        /// Expands the items at depths level through maxLevel − 1 and stops there. For example,
        /// ExpandTreeView(roots, 2, 0) expands the roots and their children, but not the
        /// grandchildren. A maxLevel at or below level expands nothing.
        /// </summary>
        private void ExpandTreeView(IEnumerable<TreeViewItemShortNew> items, int maxLevel, int level)
        {
            if (maxLevel <= level)
            {
                return;
            }

            foreach (var item in items)
            {
                item.IsExpanded = true;
                if (item.Children != null)
                {
                    ExpandTreeView(item.Children, maxLevel, level + 1);
                }
            }
        }
    }
}
