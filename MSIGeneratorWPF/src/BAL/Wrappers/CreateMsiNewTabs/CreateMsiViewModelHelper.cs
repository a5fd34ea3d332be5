using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;

namespace MSIGeneratorWPF.BAL.Wrappers.CreateMsiNewTabs
{
    /// <summary>
    /// Helpers that the editor's tabs share: sorting a list by a column.
    /// </summary>
    public static class CreateMsiViewModelHelper
    {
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
