/*
 * Code-behind for a registry list that sorts when a column header is clicked and builds a new
 * context menu on each right click. A header click yields a column name and a sort hint, which go
 * to the shared CreateMSI wrapper from Pools rather than to the DataContext. A right-button press
 * focuses the item before ContextMenuOpening runs.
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
    ///     Interaction logic for RegistryListViewControl.xaml
    /// </summary>
    public partial class RegistryListViewControl
    {
        public RegistryListViewControl()
        {
            InitializeComponent();
        }

        private void ListView_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from toggle buttons inside the list bubble up to this handler too, and they
            // return early so they never start a sort.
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

            // The sort hint is the header's HeaderType as text, and it stays empty when the header
            // is a plain string.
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

            // Column name precedence is the bound path, then the Name of a Grid built from the
            // cell template, then the header text; for example, a column bound to Binding("Key")
            // gives "Key" whatever its caption says.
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

            // A column with no name to resolve, such as an unnamed template grid, cannot be sorted
            // and is skipped.
            if (string.IsNullOrEmpty(columnName))
            {
                return;
            }

            var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            createMsiWrapper?.Sort(columnName, sortBy);
        }

        private void Item_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This runs in the tunnelling phase, so the container gets focus before the menu
            // opens; senders that are neither tree nor list items are ignored.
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
                // DataContext must be a CreateMSIWrapper, because the hard cast has no fallback.
                var radData = (CreateMSIWrapper)DataContext;
                // Marking the event handled suppresses the default menu, so the newly filled menu
                // is attached and opened by hand.
                contextMenuEventArgs.Handled = true;
                var contextMenuList = new ContextMenu();
                radData.DynamicContextMenuWrapper.GetMenuItems(contextMenuList);
                element.ContextMenu = contextMenuList;
                element.ContextMenu.IsOpen = true;
            }
        }
    }
}
