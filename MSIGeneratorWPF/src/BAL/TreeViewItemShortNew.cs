using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BusinessLayer;
using BusinessLayer.TreeProcessing.ImportExport;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// One item of the editor's file and registry trees and lists: a node of the project model (a
    /// folder, file, registry key or value) with the items of its subfolders and files, or subkeys
    /// and values. Besides the node's inclusion it keeps what the views need: whether the item
    /// shows in the tree of included and in the tree of excluded items, and the columns of the
    /// lists.
    /// </summary>
    public class TreeViewItemShortNew : INotifyPropertyChanged
    {
        private bool isExpanded;
        private bool isSelected;
        private bool isSelectedBranch;
        private bool isVisibleIncl = true;
        private bool isVisibleExcl = true;

        /// <summary>
        /// The item of the node and, below it, the items of the node's subfolders and files (or
        /// subkeys and values). The item is not added to the children of its parent.
        /// </summary>
        public TreeViewItemShortNew(TNode node, TreeViewItemShortNew parent)
        {
            DiffFileNode = node;
            Parent = parent;
            isExpanded = node.IsExpanded;

            var directory = node as TDirectory;
            if (directory != null)
            {
                Children = new DispatchedObservableCollection<TreeViewItemShortNew>();
                foreach (TDirectory subDirectory in directory.SubDirectories)
                {
                    Children.Add(new TreeViewItemShortNew(subDirectory, this));
                }
                foreach (TFile file in directory.Files)
                {
                    Children.Add(new TreeViewItemShortNew(file, this));
                }
            }

            var key = node as TRegKey;
            if (key != null)
            {
                Children = new DispatchedObservableCollection<TreeViewItemShortNew>();
                if (key.SubKeys != null)
                {
                    foreach (TRegKey subKey in key.SubKeys)
                    {
                        Children.Add(new TreeViewItemShortNew(subKey, this));
                    }
                }
                if (key.Values != null)
                {
                    foreach (TRegValue value in key.Values)
                    {
                        Children.Add(new TreeViewItemShortNew(value, this));
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region Tree

        /// <summary>
        /// The node of the project model.
        /// </summary>
        public TNode DiffFileNode { get; private set; }

        public TreeViewItemShortNew Parent { get; private set; }

        /// <summary>
        /// The items of the subfolders and files, or subkeys and values; null for a file or value.
        /// </summary>
        public DispatchedObservableCollection<TreeViewItemShortNew> Children { get; private set; }

        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    DiffFileNode.IsExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Marks the folder or key whose content the lists show for the selection.
        /// </summary>
        public bool IsSelectedBranch
        {
            get { return isSelectedBranch; }
            set
            {
                if (isSelectedBranch != value)
                {
                    isSelectedBranch = value;
                    OnPropertyChanged("IsSelectedBranch");
                }
            }
        }

        /// <summary>
        /// The list rows (files or values) below the item, after <see cref="BuildLookups"/>.
        /// </summary>
        public List<TreeViewItemShortNew> Lookups { get; private set; }

        #endregion

        #region Inclusion and visibility

        /// <summary>
        /// Whether the node goes into the package; setting it includes or excludes the node.
        /// </summary>
        public bool IsIncluded
        {
            get { return DiffFileNode.IsIncluded; }
            set
            {
                DiffFileNode.IsIncluded = value;
                OnPropertyChanged("IsIncluded");
            }
        }

        /// <summary>
        /// Whether the item shows in the tree and list of included items. As in the model, showing
        /// an item there shows its ancestors too.
        /// </summary>
        public bool IsVisibleIncl
        {
            get { return isVisibleIncl; }
            set
            {
                isVisibleIncl = value;
                OnPropertyChanged("IsVisibleIncl");
                if (value && Parent != null && !Parent.IsVisibleIncl)
                {
                    Parent.IsVisibleIncl = true;
                }
            }
        }

        /// <summary>
        /// Whether the item shows in the tree and list of excluded items; showing it there shows its
        /// ancestors too.
        /// </summary>
        public bool IsVisibleExcl
        {
            get { return isVisibleExcl; }
            set
            {
                isVisibleExcl = value;
                OnPropertyChanged("IsVisibleExcl");
                if (value && Parent != null && !Parent.IsVisibleExcl)
                {
                    Parent.IsVisibleExcl = true;
                }
            }
        }

        /// <summary>
        /// True when the state filters hide the item on both sides, so it has no row in any list.
        /// </summary>
        public bool IsFiltered
        {
            get { return !isVisibleIncl && !isVisibleExcl; }
        }

        /// <summary>
        /// Includes or excludes everything below the item, as the item is.
        /// </summary>
        public void SetInclOrExclForChild(bool isIncluded)
        {
            if (Children == null)
            {
                return;
            }
            foreach (TreeViewItemShortNew child in Children)
            {
                child.IsIncluded = isIncluded;
                child.SetInclOrExclForChild(isIncluded);
            }
        }

        /// <summary>
        /// Includes the item (a folder just created) and selects it, with its parent expanded.
        /// </summary>
        public void SelectAndInclude()
        {
            IsIncluded = true;
            if (Parent != null)
            {
                Parent.IsExpanded = true;
            }
            IsSelected = true;
        }

        /// <summary>
        /// Works out again where the item and everything below it show, from the state filters of
        /// the views: an item shows on a side when it is on that side (included or excluded) and its
        /// state is one the filters show (created, updated - changed or appended - or deleted), and
        /// a folder or key also shows when anything below it shows there. isIncl true works out the
        /// included side only, false the excluded side only, null both. The ancestors of the item
        /// follow, since what shows below them may have changed.
        /// </summary>
        public void TreeViewItemShortNewVisible(bool isCreatedIncl, bool isUpdatedIncl, bool isDeletedIncl, bool? isIncl = null)
        {
            SetVisible(isCreatedIncl, isUpdatedIncl, isDeletedIncl, isIncl);
            for (TreeViewItemShortNew ancestor = Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                ancestor.SetOwnVisible(isCreatedIncl, isUpdatedIncl, isDeletedIncl, isIncl);
            }
        }

        private void SetVisible(bool isCreated, bool isUpdated, bool isDeleted, bool? isIncl)
        {
            if (Children != null)
            {
                foreach (TreeViewItemShortNew child in Children)
                {
                    child.SetVisible(isCreated, isUpdated, isDeleted, isIncl);
                }
            }
            SetOwnVisible(isCreated, isUpdated, isDeleted, isIncl);
        }

        private void SetOwnVisible(bool isCreated, bool isUpdated, bool isDeleted, bool? isIncl)
        {
            bool isShown;
            switch (DiffFileNode.State)
            {
                case State.Added:
                    isShown = isCreated;
                    break;
                case State.Changed:
                case State.Appended:
                    isShown = isUpdated;
                    break;
                case State.Removed:
                    isShown = isDeleted;
                    break;
                default:
                    isShown = false;
                    break;
            }

            if (isIncl != false)
            {
                isVisibleIncl = (IsIncluded && isShown) || (Children != null && Children.Any(child => child.IsVisibleIncl));
                OnPropertyChanged("IsVisibleIncl");
            }
            if (isIncl != true)
            {
                isVisibleExcl = (!IsIncluded && isShown) || (Children != null && Children.Any(child => child.IsVisibleExcl));
                OnPropertyChanged("IsVisibleExcl");
            }
        }

        #endregion

        #region List columns

        public string Name
        {
            get { return DiffFileNode.Name; }
        }

        public State State
        {
            get { return DiffFileNode.State; }
        }

        /// <summary>
        /// The path of the parent folder or key.
        /// </summary>
        public string ParentFullPath
        {
            get { return Parent == null ? string.Empty : Parent.DiffFileNode.FullPath; }
        }

        /// <summary>
        /// The key column: the folder or key of a file or value, the path of a folder or key.
        /// </summary>
        public string Key
        {
            get
            {
                var file = DiffFileNode as TFile;
                if (file != null)
                {
                    return file.ParentDirectory == null ? string.Empty : file.ParentDirectory.FullPath;
                }
                var value = DiffFileNode as TRegValue;
                if (value != null)
                {
                    return value.ParentKey == null ? string.Empty : value.ParentKey.FullPath;
                }
                return DiffFileNode.FullPath;
            }
        }

        /// <summary>
        /// The extension of a file without its dot ("dll"); empty for other items.
        /// </summary>
        public string FileExtension
        {
            get
            {
                var file = DiffFileNode as TFile;
                return file == null ? string.Empty : (ZlpPathHelper.GetExtension(file.Name) ?? string.Empty).TrimStart('.');
            }
        }

        /// <summary>
        /// The size of a file in bytes; 0 for other items.
        /// </summary>
        public long FileSize
        {
            get
            {
                var file = DiffFileNode as TFile;
                return file == null ? 0 : file.Size;
            }
        }

        /// <summary>
        /// The data type of a registry value.
        /// </summary>
        public RegistryDataType RegType
        {
            get
            {
                var value = DiffFileNode as TRegValue;
                return value == null ? default(RegistryDataType) : value.RegType;
            }
        }

        /// <summary>
        /// The data of a registry value as text; empty for other items.
        /// </summary>
        public string RegValue
        {
            get
            {
                var value = DiffFileNode as TRegValue;
                return value == null ? string.Empty : value.Text ?? string.Empty;
            }
        }

        /// <summary>
        /// The data of a changed registry value before the change; empty when there is none.
        /// </summary>
        public string RegOldValue
        {
            get
            {
                var value = DiffFileNode as TRegValue;
                return value == null ? string.Empty : value.OldText ?? string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// Collects, for the item (and, with recursive, for every folder or key below it), the rows
        /// of the list that lie below it, for the lookup panel.
        /// </summary>
        public void BuildLookups(IEnumerable<TreeViewItemShortNew> listItems, bool recursive)
        {
            var rows = listItems as HashSet<TreeViewItemShortNew> ?? new HashSet<TreeViewItemShortNew>(listItems);
            var lookups = new List<TreeViewItemShortNew>();
            CollectRows(rows, lookups);
            Lookups = lookups;
            OnPropertyChanged("Lookups");

            if (!recursive || Children == null)
            {
                return;
            }
            foreach (TreeViewItemShortNew child in Children.Where(child => child.Children != null))
            {
                child.BuildLookups(rows, true);
            }
        }

        private void CollectRows(HashSet<TreeViewItemShortNew> rows, List<TreeViewItemShortNew> lookups)
        {
            if (Children == null)
            {
                return;
            }
            foreach (TreeViewItemShortNew child in Children)
            {
                if (rows.Contains(child))
                {
                    lookups.Add(child);
                }
                child.CollectRows(rows, lookups);
            }
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
