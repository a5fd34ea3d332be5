/*
 * Shows the diff model's local drive tree in a modal picker and lets the user choose one file
 * node. TrySelectFile builds the tree, opens the window with this object as its data context and
 * blocks until the window closes. The window's commands drive the dialog: SetSelectedItemCommand
 * records the chosen node, SelectFileCommand confirms it with a true result, and CancelCommand
 * closes with a false result. After a true result, the chosen node's full path is read from
 * SelectedItem.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using BusinessLayer.Common.Messaging;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.AppV;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.UI.Windows;
using PACE.Common.MessageBox;
using PACE.Common.UI.Core;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    public class SelectFileWrapper : ViewModelBase
    {
        /// <summary>
        /// Set once by TrySelectFile and never cleared. It marks the instance as used, and the
        /// select and cancel handlers refuse to run without it.
        /// </summary>
        private SelectFileWindow window;
        private DiffFile diffFile;
        private DispatchedObservableCollection<TreeViewItemShortNew> directories;
        private TreeViewItemShortNew selectedItem;

        public SelectFileWrapper()
        {
        }

        /// <summary>
        /// Opens the picker as a modal dialog. Each instance may be used only once: a second call
        /// throws because the window field stays set. Returns true with the selected node's full
        /// path when the user confirms, otherwise false with an empty name.
        /// </summary>
        public bool TrySelectFile(out string fileName, DiffFile diffFile)
        {
            if (this.window != null)
            {
                throw new InvalidOperationException();
            }

            if (diffFile == null)
            {
                throw new ArgumentNullException("diffFile");
            }

            // Kept so that SelectFile can check the App-V applications while the dialog is open.
            this.diffFile = diffFile;
            fileName = string.Empty;

            this.directories = CreateMsiViewModelHelper.GetFileTreeViewItemsFromModel(diffFile.LocalDrives.Drives);
            this.window = new SelectFileWindow { DataContext = this };

            if (this.window.ShowDialog() == true)
            {
                // Relies on SelectedItem being non-null here. SelectFileCommand, which sets a true
                // result, can run only while a file node is selected.
                fileName = this.SelectedItem.DiffFileNode.FullPath;
                return true;
            }

            return false;
        }

        public DispatchedObservableCollection<TreeViewItemShortNew> Directories
        {
            get
            {
                return this.directories;
            }
        }

        public TreeViewItemShortNew SelectedItem
        {
            get
            {
                return this.selectedItem;
            }
            set
            {
                this.selectedItem = value;
                // Listeners are notified on every set, even when the value is unchanged.
                this.OnPropertyChanged(() => this.SelectedItem);
            }
        }

        public ICommand SetSelectedItemCommand
        {
            get
            {
                return this.setSelectedItemCommand ??
                       (this.setSelectedItemCommand = new BaseCommand(this.SetSelectedItem));
            }
        }

        private ICommand setSelectedItemCommand;

        private void SetSelectedItem(object obj)
        {
            // Any argument that is not a TreeViewItemShortNew, including null, clears the
            // selection.
            this.SelectedItem = obj as TreeViewItemShortNew;
        }



        public ICommand SelectFileCommand
        {
            get
            {
                return this.selectFileCommand ??
                       (this.selectFileCommand = new BaseCommand(this.SelectFile, this.CanExecuteSelectFileCommand));
            }
        }

        private BaseCommand selectFileCommand;

        /// <summary>
        /// Keeps folders, registry nodes and an empty selection from being confirmed, so
        /// TrySelectFile always receives a file path.
        /// </summary>
        private bool CanExecuteSelectFileCommand(object obj)
        {
            // Selection is only allowed for file nodes.
            return (this.SelectedItem != null) && (this.SelectedItem.DiffFileNode.ItemType == TNode.NodeType.File);
        }

        private void SelectFile(object obj)
        {
            if (this.window == null)
            {
                throw new InvalidOperationException();
            }

            // Paths already used by an App-V application are rejected, compared without regard to
            // case; the dialog stays open after the message.
            var isApplicationAlreadyInUse = this.diffFile.AppVGenerator.Applications.FirstOrDefault(application => string.Equals(application.Path, this.SelectedItem.DiffFileNode.FullPath, StringComparison.OrdinalIgnoreCase)) != null;

            if (isApplicationAlreadyInUse)
            {
                PaceMessageBox.Show(Messages.GetText("APP_NAME"), Messages.GetText("ApplicationEditFileAlreadyInUse"), PaceMessageBoxButtons.OK);
                
                return;
            }

            // A true result makes ShowDialog in TrySelectFile return true, which returns the
            // selected path.
            this.window.DialogResult = true;
            this.window.Close();
        }


        public ICommand CancelCommand
        {
            get
            {
                return this.cancelCommand ?? (this.cancelCommand = new BaseCommand(this.Cancel));
            }
        }

        private ICommand cancelCommand;

        private void Cancel(object obj)
        {
            if (this.window == null)
            {
                throw new InvalidOperationException();
            }

            // A false result makes TrySelectFile return false with an empty name.
            this.window.DialogResult = false;
            this.window.Close();
        }

        #region TreeList

        private void SetFocusOnItem(object args)
        {
            if (args != null)
            {
                // Arguments that are not a TreeView are ignored.
                var tv = args as TreeView;
                if (tv != null)
                {
                    // Focus moves only when the helper returns a container for the current
                    // selection; otherwise it is left where it was.
                    TreeViewItem tvi = CreateMsiViewModelHelper.GetNearestEnabledContainerFromItem(tv, this.SelectedItem);
                    if (tvi != null)
                        tvi.Focus();
                }
            }
        }

        public ICommand GetTreeListFocusCommand
        {
            get
            {
                // A new command object is created on every read, unlike the cached commands above.
                return new BaseCommand(this.GetTreeListFocus);
            }
        }

        private void GetTreeListFocus(object args)
        {
            this.SetFocusOnItem(args);
        }

        #endregion
    }
}
