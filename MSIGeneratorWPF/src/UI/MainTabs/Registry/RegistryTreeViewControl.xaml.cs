/*
 * Code-behind for the registry tree view. A header click resolves a column name and a sort hint
 * and passes them to the pooled CreateMSI wrapper's Sort. A right-button press focuses the tree or
 * list item, and each context-menu opening builds a styled menu filled by the DataContext's
 * DynamicContextMenuWrapper. When the control becomes visible, it hands its tvInclRegistry tree to
 * the wrapper's focus command.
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
    ///     Interaction logic for RegistryTreeViewControl.xaml
    /// </summary>
    public partial class RegistryTreeViewControl
    {
        public RegistryTreeViewControl()
        {
            InitializeComponent();
        }

        private void ListView_Click(object sender, RoutedEventArgs e)
        {
            // Toggle buttons inside the view raise the same click, and they are ignored here.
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

            // Precedence is the binding path, then the template Grid's Name, then the header
            // string or HeaderText; an empty result ends the handler without sorting.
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

            // Sorting goes through the shared wrapper from Pools, not through the DataContext, and
            // nothing happens if the pool has no CreateMSIWrapper.
            var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            createMsiWrapper?.Sort(columnName, sortBy);
        }

        private void Item_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Focusing on the tunnelling right-button press means the item is focused before
            // ContextMenuOpening fires.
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

        private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Shown by its radio button, the view gives its included tree the focus, so the
            // editor's focus flags and context menu follow the view.
            var createMsiWrapper = DataContext as CreateMSIWrapper;
            // The handler also fires when the control is hidden, and the IsVisible check limits
            // the command to showing. The soft cast makes a missing wrapper a no-op.
            if (createMsiWrapper != null && IsVisible)
            {
                createMsiWrapper.GetFocusTreeViewInCheckedButtonCommand.Execute(tvInclRegistry);
            }
        }

        private void Item_ContextMenuOpening(object sender, ContextMenuEventArgs contextMenuEventArgs)
        {
            var element = contextMenuEventArgs.Source as FrameworkElement;
            if (element != null)
            {
                // The hard cast requires a CreateMSIWrapper as DataContext.
                var radData = (CreateMSIWrapper)DataContext;
                contextMenuEventArgs.Handled = true;
                // FindResource throws if either style key is missing. Handled is already set, so
                // this menu replaces the default one and is opened manually.
                var contextMenuList = new ContextMenu
                {
                    Style = (Style)FindResource("CommonContextMenuStyle"),
                    ItemContainerStyle = (Style)FindResource("CommonMenuItemStyle")
                };
                radData.DynamicContextMenuWrapper.GetMenuItems(contextMenuList);
                element.ContextMenu = contextMenuList;
                element.ContextMenu.IsOpen = true;
            }
        }
    }
}
