/*
 * Code-behind for the registry tab that maps a column-header click to a column name and an
 * optional sort hint, then asks the pooled CreateMSI wrapper to sort. Right-button presses focus
 * the tree or list item under the pointer, and opening a context menu replaces the element's menu
 * with one filled by the DataContext's DynamicContextMenuWrapper.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using Header = MSIGeneratorWPF.BAL.Wrappers.CreateMSIWrapper_v3_0.Header;
using TreeViewItem = System.Windows.Controls.TreeViewItem;

namespace MSIGeneratorWPF.UI.MainTabs.Registry
{
    /// <summary>
    ///     Interaction logic for RegistryTabControl.xaml
    /// </summary>
    public partial class RegistryTabControl
    {
        public RegistryTabControl()
        {
            InitializeComponent();
        }

        private void ListView_Click(object sender, RoutedEventArgs e)
        {
            // A toggle button clicked inside the list raises the same routed click, and this
            // return keeps it from being treated as a header click.
            var toggleButton = e.OriginalSource as ToggleButton;
            if (toggleButton != null)
            {
                return;
            }

            var sortBy = string.Empty;

            var source = e.OriginalSource as GridViewColumnHeader;
            if (source == null)
            {
                return;
            }

            // Only a Header object supplies a sort hint, taken from HeaderType; any other header
            // content sends an empty hint.
            var header = source.Content as Header;
            if (header != null)
            {
                sortBy = header.HeaderType.ToString();
            }

            if (source.Column == null)
            {
                return;
            }

            var binding = source.Column.DisplayMemberBinding as Binding;

            var gridContent = source.Column.CellTemplate?.LoadContent() as Grid;

            string columnName;

            // The name comes from the display binding's path first, then from the Name of a Grid
            // loaded from the cell template, and finally from the header itself, either as a
            // string or as the HeaderText of a Header.
            if (binding != null)
            {
                columnName = binding.Path.Path;
            }
            else if (gridContent != null)
            {
                columnName = gridContent.Name;
            }
            else
            {
                columnName = source.Column.Header as string;
                if (columnName == null && source.Column.Header is Header)
                {
                    columnName = (source.Column.Header as Header).HeaderText;
                }
            }

            if (string.IsNullOrEmpty(columnName))
            {
                return;
            }

            // The sort targets the shared wrapper in Pools and is skipped quietly if that wrapper
            // is missing.
            var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            createMsiWrapper?.Sort(columnName, sortBy);
        }

        private void Item_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Focus is given on press rather than release, so the item is focused before its menu
            // appears.
            var item = sender as TreeViewItem;
            if (item != null)
            {
                item.Focus();
            }
            else
            {
                var lvItem = sender as ListViewItem;
                lvItem?.Focus();
            }
        }

        private void Item_ContextMenuOpening(object sender, ContextMenuEventArgs contextMenuEventArgs)
        {
            var element = contextMenuEventArgs.Source as FrameworkElement;
            if (element != null)
            {
                // The hard cast requires a CreateMSIWrapper as DataContext. A new ContextMenu is
                // built on every opening, so its items reflect the state at that moment.
                var radData = (CreateMSIWrapper)DataContext;
                contextMenuEventArgs.Handled = true;
                var contextMenuList = new ContextMenu();
                radData.DynamicContextMenuWrapper.GetMenuItems(contextMenuList);
                element.ContextMenu = contextMenuList;
                element.ContextMenu.IsOpen = true;
            }
        }
    }
}
