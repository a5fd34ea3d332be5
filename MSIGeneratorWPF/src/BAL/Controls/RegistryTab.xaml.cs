/*
 * Sorts the registry list when one of its column headers is clicked, and focuses tree or list
 * items on a right-button press. The click handler works out which property the clicked column
 * shows and passes it to the CreateMSI v3.0 wrapper held in Pools. When the header's content is a
 * Header object, it also passes that header's type.
 */
using MSIGeneratorWPF.BAL.Wrappers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace MSIGeneratorWPF.BAL.Controls
{
    /// <summary>
    /// Interaction logic for RegistryTab.xaml
    /// </summary>
    public partial class RegistryTab : UserControl
    {
        #region Constructor
        public RegistryTab()
        {
            this.InitializeComponent();
        }
        #endregion

        #region Methods
        private void ListView_Click(object sender, RoutedEventArgs e)
        {
            // Clicks that start on a toggle button inside the list are dropped here, so they never
            // trigger a sort.
            if (e.OriginalSource is System.Windows.Controls.Primitives.ToggleButton) return;
            string headerType = string.Empty;
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;

            if (header == null) return;

            // headerType stays empty when the header content is not a Header object, and Sort
            // still receives that empty string.
            CreateMSIWrapper_v3_0.Header h = header.Content as CreateMSIWrapper_v3_0.Header;
            if (h != null) headerType = h.HeaderType.ToString();

            if (header.Column == null) return;

            Binding b = header.Column.DisplayMemberBinding as Binding;
            Grid g = null;

            // LoadContent builds a new instance of the cell template on every click, only to read
            // the Name of its root Grid.
            if (header.Column.CellTemplate != null)
            {
                object o = header.Column.CellTemplate.LoadContent();
                g = o as Grid;
            }

            string propertyName = string.Empty;

            // The name is looked up in this order: the display binding path, then the template's
            // root Grid name, then the header text (a plain string or Header.HeaderText). For
            // example, a column bound to "Name" sorts by "Name" whatever its header says.
            if (b != null) propertyName = b.Path.Path;
            else if (g != null) propertyName = g.Name;
            else
            {
                propertyName = header.Column.Header as string;
                if (propertyName == null && header.Column.Header is CreateMSIWrapper_v3_0.Header)
                    propertyName = (header.Column.Header as CreateMSIWrapper_v3_0.Header).HeaderText;
            }

            if (string.IsNullOrEmpty(propertyName)) return;

            // If no wrapper is registered for CreateMSI_v3_0, the click is ignored.
            CreateMSIWrapper_v3_0 wrp = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
            if (wrp == null) return;

            wrp.Sort(propertyName, headerType);
        }

        private void Item_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A tree item is checked first and returns early, so only non-tree senders fall
            // through to the ListViewItem case.
            var treeViewItem = sender as System.Windows.Controls.TreeViewItem;
            if (treeViewItem != null)
            {
                treeViewItem.Focus();
                return;
            }

            var itemProp = sender as ListViewItem;
            if (itemProp != null)            
                itemProp.Focus();            
        }


        #endregion
    }
}
