/*
 * Code-behind for a WPF window whose bound data and sorting logic live in a CreateMSIWrapper_v3_0
 * taken from Pools. The constructor uses the wrapper as the DataContext and forwards the window's
 * visibility and closing events to it. Clicks on list view column headers are turned into a sort
 * key and sent to the permissions tab, the shortcut tab or the wrapper's own Sort, depending on
 * the list's name. A right mouse press gives focus to the tree or list item under it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.BAL;
using TreeViewItem = System.Windows.Controls.TreeViewItem;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for CreateMSI_v3_0.xaml
    /// </summary>
    public partial class CreateMSI_v3_0 : Window
    {
        public CreateMSI_v3_0()
        {
            InitializeComponent();

            // The same wrapper object is both the binding source and the receiver of the window's
            // VisibleChange and Closing events.
            CreateMSIWrapper_v3_0 min = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
            this.DataContext = min;

            this.IsVisibleChanged += (sender, args) =>
            {
                min.VisibleChange(args);
            };

            this.Closing += (sender, args) =>
            {
                min.Closing(args);
            };
        }

        private void ListView_Click(object sender, RoutedEventArgs e)
        {
            // Wired to a click event routed from inside a ListView, so OriginalSource is whatever
            // element was actually clicked.
            ListView lv = sender as ListView;

            //returning for clicks on CheckBoxes and Expand/Collapse
            // ensure only clicking on the list view headers
            if (e.OriginalSource is System.Windows.Controls.Primitives.ToggleButton)
            {
                return;
            }

            string headerType = string.Empty;

            GridViewColumnHeader column = e.OriginalSource as GridViewColumnHeader;

            if (column == null)
            {
                return;
            }

            // The header type is filled only when the header's content is a wrapper Header object;
            // otherwise it stays empty.
            CreateMSIWrapper_v3_0.Header header = column.Content as CreateMSIWrapper_v3_0.Header;
            if (header != null)
            {
                headerType = header.HeaderType.ToString();
            }

            if (column.Column == null)
            {
                return;
            }

            Binding binding = column.Column.DisplayMemberBinding as Binding;
            Grid grid = null;

            if (column.Column.CellTemplate != null)
            {
                // LoadContent builds a new instance of the cell template on each click, only to
                // read the Name of its root Grid.
                grid = column.Column.CellTemplate.LoadContent() as Grid;
            }

            string bindingProperty = string.Empty;

            // Precedence for the sort key: a DisplayMemberBinding path such as "Name" wins, then
            // the name of a Grid-rooted cell template, then a string header, then
            // Header.HeaderText.
            if (binding != null)
            {
                bindingProperty = binding.Path.Path;
            }
            else if (grid != null)
            {
                bindingProperty = grid.Name;
            }
            else
            {
                bindingProperty = column.Column.Header as string;
                if (bindingProperty == null)
                {
                    if (column.Column.Header is CreateMSIWrapper_v3_0.Header)
                    {
                        bindingProperty = (column.Column.Header as CreateMSIWrapper_v3_0.Header).HeaderText;
                    }
                }
            }

            if (string.IsNullOrEmpty(bindingProperty))
            {
                return;
            }

            // The wrapper is looked up from Pools again here rather than read from the
            // DataContext.
            CreateMSIWrapper_v3_0 wrapper = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
            if (wrapper == null)
            {
                return;
            }

            // These four lists are sorted by the permissions tab wrapper, which is given the
            // ListView to sort; headerType is not used for them.
            if (lv.Name.Equals("lvPermissionFileSystem") || lv.Name.Equals("lvPermissionRegistry")
                || lv.Name.Equals("lvRegistryRules") || lv.Name.Equals("lvFileRules"))
            {
                wrapper.PermissionsTabWrapper.Sort(bindingProperty, lv);
                return;
            }

            if (lv.Name.Equals("lvShortcut"))
            {
                GridView view = lv.View as GridView;
                if (view != null)
                {
                    foreach (GridViewColumn gvc in view.Columns)
                    {
                        // All header templates are cleared first so that only the clicked column
                        // shows an arrow.
                        gvc.HeaderTemplate = null;
                    }

                    ListSortDirection? lsd = wrapper.ShortcutTabWrapper.Sort(bindingProperty, lv);
                    // A null direction from Sort also gets the down arrow.
                    if (lsd != null && lsd == ListSortDirection.Ascending)
                    {
                        column.Column.HeaderTemplate = Application.Current.Resources["HeaderTemplateArrowUp"] as DataTemplate;
                    }
                    else
                    {
                        column.Column.HeaderTemplate = Application.Current.Resources["HeaderTemplateArrowDown"] as DataTemplate;
                    }
                }

                return;
            }

            // Any other list is sorted by the wrapper itself, using the key and header type,
            // without the ListView.
            wrapper.Sort(bindingProperty, headerType);
        }

        private void Item_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Tree items are checked first; a sender that is neither a TreeViewItem nor a
            // ListViewItem is ignored.
            TreeViewItem treeViewItem = sender as TreeViewItem;
            if (treeViewItem != null)
            {
                treeViewItem.Focus();
                return;
            }

            ListViewItem item = sender as ListViewItem;
            if(item != null)
            {
                item.Focus();
            }
        }
    }
}
