using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using BusinessLayer.TreeProcessing.ImportExport;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    using TreeViewItem = System.Windows.Controls.TreeViewItem;

    /// <summary>
    /// Helpers that the editor's tabs and dialogs share: building tree items from the diff model,
    /// finding a tree item's container, including or excluding a registry branch, and sorting a
    /// list by a column.
    /// </summary>
    public static class CreateMsiViewModelHelper
    {
        /// <summary>
        /// One root tree item per drive (or folder) of the model.
        /// </summary>
        public static DispatchedObservableCollection<TreeViewItemShortNew> GetFileTreeViewItemsFromModel(IEnumerable<TDirectory> dirs)
        {
            var items = new DispatchedObservableCollection<TreeViewItemShortNew>();
            foreach (var dir in dirs)
            {
                items.Add(new TreeViewItemShortNew(dir, null));
            }
            return items;
        }

        /// <summary>
        /// Walks down from the root to the deepest realised, enabled container of the item: a
        /// disabled or collapsed branch yields the ancestor above it, a missing container null.
        /// </summary>
        public static TreeViewItem GetNearestEnabledContainerFromItem(TreeView tree, TreeViewItemShortNew item)
        {
            if (item == null) return null;
            if (item.Parent == null) return tree.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;

            var parentContainer = GetNearestEnabledContainerFromItem(tree, item.Parent);
            if (parentContainer == null) return null;

            // The container found is a higher ancestor, not the direct parent: the walk stopped
            // there already.
            var parentItem = parentContainer.Header as TreeViewItemShortNew;
            if (parentItem != null && !parentItem.Children.Contains(item)) return parentContainer;

            var found = parentContainer.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;

            if (found == null) return null;
            if (!found.IsEnabled) return parentContainer;

            return found;
        }

        /// <summary>
        /// Applies incl to the key, to all its values and, recursively, to every subkey.
        /// </summary>
        public static void InclExclForKeyAndAllSubKeys(TRegKey key, bool incl)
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
        /// Sorts the list by the property: ascending, or descending when the list is already
        /// sorted ascending by that property. Returns the new direction.
        /// </summary>
        public static ListSortDirection SortListView(ListView listView, string propertyName)
        {
            ICollectionView view = listView.ItemsSource != null
                                       ? CollectionViewSource.GetDefaultView(listView.ItemsSource)
                                       : listView.Items;

            var direction = ListSortDirection.Ascending;
            if (view.SortDescriptions.Count > 0
                && view.SortDescriptions[0].PropertyName == propertyName
                && view.SortDescriptions[0].Direction == ListSortDirection.Ascending)
            {
                direction = ListSortDirection.Descending;
            }

            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(propertyName, direction));
            view.Refresh();
            return direction;
        }
    }
}
