/*
 * Code-behind for the permissions tab that turns header clicks on its list views into sort
 * requests and copies an include checkbox's state across the selected rows. A header click works
 * out a sort key from the clicked column and gets the CreateMSI form wrapper from Pools. It then
 * passes the header, the list, the key and the permissions tab wrapper's Sort method to
 * ShowSortingArrow. Checkbox clicks act on the file system list while the first tab is selected,
 * and on the registry list otherwise.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using Binding = System.Windows.Data.Binding;

namespace MSIGeneratorWPF.UI.MainTabs
{
    /// <summary>
    /// Interaction logic for PermissionTabControl.xaml
    /// </summary>
    public partial class PermissionTabControl
    {
        public PermissionTabControl()
        {
            InitializeComponent();
        }

        private void ListView_Click(object sender, RoutedEventArgs e)
        {
            var listView = sender as ListView;
            var header = e.OriginalSource as GridViewColumnHeader;
            // Checkboxes inside rows are toggle buttons, and their clicks bubble up as Click too,
            // so they are dropped here before any header handling.
            if (e.OriginalSource is ToggleButton)
                return;
            if (header == null)
                return;
            // The filler header to the right of the last column has no Column and is skipped.
            if (header.Column == null)
                return;
            var property = header.Column.DisplayMemberBinding as Binding;
            Grid grid = null;
            if (header.Column.CellTemplate != null)
                grid = header.Column.CellTemplate.LoadContent() as Grid;
            // A plain column sorts by its binding path, so a column bound with Path=X sorts by
            // "X". A templated column sorts by the Name of the Grid at the root of its cell
            // template. A column with neither gives an empty key and the click does nothing.
            var sortBy = string.Empty;
            if (property != null)
                sortBy = property.Path.Path;
            else if (grid != null)
                sortBy = grid.Name;
            if (string.IsNullOrEmpty(sortBy))
                return;
            var formWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            if (formWrapper == null)
                return;
            // Only these four list views are sorted; a click in any other list view ends here.
            if (listView.Name.Equals("lvPermissionFileSystem") || listView.Name.Equals("lvPermissionRegistry") || listView.Name.Equals("lvRegistryRules") || listView.Name.Equals("lvFileRules"))
            {
                formWrapper.ShowSortingArrow(header, listView, sortBy, formWrapper.PermissionsTabWrapper.Sort);
            }
        }

        private void CheckBox_Click_For_Object(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox == null) return;
            // Tab 0 holds the file system list; any other selected tab is treated as the registry
            // list.
            if ((tabControlPermissions.Items[0] as TabItem).IsSelected)
            {
                // The state is copied to every selected row only when the clicked row is part of
                // the selection, so clicking an unselected row leaves the selected rows as they
                // are.
                if (lvPermissionFileSystem.SelectedItems.Contains(checkBox.DataContext))
                {
                    foreach (var item in lvPermissionFileSystem.SelectedItems)
                    {
                        ((PermissionItem)item).IsInclude = checkBox.IsChecked;
                    }
                }
            }
            else
            {
                if (lvPermissionRegistry.SelectedItems.Contains(checkBox.DataContext))
                {
                    foreach (var item in lvPermissionRegistry.SelectedItems)
                    {
                        ((PermissionItem)item).IsInclude = checkBox.IsChecked;
                    }
                }
            }
        }
    }
}
