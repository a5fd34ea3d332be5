using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interactivity;
using System.Windows.Media;

namespace MSIGeneratorWPF.Utils
{
    /// <summary>
    /// On a column header click, sorts the owning ListView by one property and toggles the
    /// direction on repeated clicks.
    /// </summary>
    public class SortingBehavior : Behavior<GridViewColumnHeader>
    {
        /// <summary>
        /// Target collection's property name to sort by
        /// </summary>
        public string PropertyNameToSort { get; set; }

        /// <summary>
        /// Attach handler for Clicked event
        /// </summary>
        protected override void OnAttached()
        {
            AssociatedObject.Click += OnClick;
        }

        /// <summary>
        /// Deattach handler from Clicked event
        /// </summary>
        protected override void OnDetaching()
        {
            AssociatedObject.Click -= OnClick;
        }

        /// <summary>
        /// Set sort by column header
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event arguments</param>
        private void OnClick(object sender, RoutedEventArgs e)
        {
            // OriginalSource is used because the click event can come from elements that are not a
            // column header.
            var clickedColumnHeader = e.OriginalSource as GridViewColumnHeader;
            // Ignore click by scrollbar
            if (clickedColumnHeader == null)
                return;

            ListView listView = null;

            DependencyObject visualParent = clickedColumnHeader;

            while ((visualParent = VisualTreeHelper.GetParent(visualParent)) != null)
            {
                listView = visualParent as ListView;
                if (listView != null)
                    break;
            }

            if (listView == null)
                return;

            // Ignore the synthetic column
            if (clickedColumnHeader.Column == null)
            {
                return;
            }

            // Get binding to processing 
            var binding = clickedColumnHeader.Column.DisplayMemberBinding as Binding;

            string path = string.Empty;

            // The sort property comes first from PropertyNameToSort, then the DisplayMemberBinding
            // path, then the Name of a Grid at the root of the cell template.
            if (!string.IsNullOrEmpty(PropertyNameToSort))
            {
                path = PropertyNameToSort;
            }
            else
            {
                Grid grid = null;

                if (clickedColumnHeader.Column.CellTemplate != null)
                {
                    // The template content is loaded on every click, only to read its name.
                    grid = clickedColumnHeader.Column.CellTemplate.LoadContent() as Grid;
                }
                
                // Get sorting property
                if (binding != null)
                {
                    path = binding.Path.Path;
                }
                else if (grid != null)
                {
                    path = grid.Name;
                }
            }

            if (string.IsNullOrEmpty(path))
                return;

            // Get current sorting settings
            var collectionView = (CollectionView)listView.ItemsSource;

            // Find current sorting setting if exists. Otherwise create new sorting direction
            var description =
                collectionView.SortDescriptions.FirstOrDefault(
                    description1 => string.Equals(description1.PropertyName, path));

            var sortingDirection = ListSortDirection.Ascending;

            // If sorting setting exists then next time use another one direction
            if (string.Equals(description.PropertyName, path) && description.Direction == ListSortDirection.Ascending)
            {
                sortingDirection = ListSortDirection.Descending;
            }

            // Set new sorting
            collectionView.SortDescriptions.Clear();
            collectionView.SortDescriptions.Add(new SortDescription(path, sortingDirection));

            ShowSortingArrow(clickedColumnHeader, listView, sortingDirection);
        }

        /// <summary>
        /// Show sorting direction in list view
        /// </summary>
        /// <param name="columnHeader">Column header contains currernt sorting field</param>
        /// <param name="listView">List view with target collection</param>
        /// <param name="direction">New sorting direction for target list view</param>
        private void ShowSortingArrow(GridViewColumnHeader columnHeader, ListView listView, ListSortDirection direction)
        {
            var gridView = listView.View as GridView;

            if (gridView != null)
            {
                // Arrows are cleared from every column so only the sorted column shows one.
                foreach (var gridViewColumn in gridView.Columns)
                {
                    gridViewColumn.HeaderTemplate = null;
                }

                if (direction == ListSortDirection.Ascending)
                {
                    columnHeader.Column.HeaderTemplate = Application.Current.Resources["HeaderTemplateArrowUp"] as DataTemplate;
                }
                if (direction == ListSortDirection.Descending)
                {
                    columnHeader.Column.HeaderTemplate = Application.Current.Resources["HeaderTemplateArrowDown"] as DataTemplate;
                }
            }
        }
    }
}
