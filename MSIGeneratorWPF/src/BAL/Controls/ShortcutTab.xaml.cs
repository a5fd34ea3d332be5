/*
 * Sorts the shortcut list when a column header is clicked. The property name comes from the
 * column's display binding path or from the root Grid name of its cell template. Header, list and
 * name are then passed to ShowSortingArrow on the CreateMSI v3.0 wrapper, with
 * ShortcutTabWrapper.Sort as the sort action.
 */
using MSIGeneratorWPF.BAL.Wrappers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MSIGeneratorWPF.BAL.Controls
{
    /// <summary>
    /// Interaction logic for ShortcutTab.xaml
    /// </summary>
    public partial class ShortcutTab : UserControl
    {
        public ShortcutTab()
        {
            this.InitializeComponent();
        }

        private void lvShortcut_Click(object sender, RoutedEventArgs e)
        {
            // The sender is expected to be a ListView, because its Name is read further down.
            ListView lv = sender as ListView;

            if (e.OriginalSource is System.Windows.Controls.Primitives.ToggleButton) return;

            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;

            if (header == null) return;
            if (header.Column == null) return;

            Binding b = header.Column.DisplayMemberBinding as Binding;
            Grid g = null;

            if (header.Column.CellTemplate != null)
            {
                object o = header.Column.CellTemplate.LoadContent();
                g = o as Grid;
            }

            string propertyName = string.Empty;

            if (b != null) propertyName = b.Path.Path;
            else if (g != null) propertyName = g.Name;
            // There is no fallback to the header text, so a column with neither a binding nor a
            // Grid template cannot be sorted.
            if (string.IsNullOrEmpty(propertyName)) return;

            CreateMSIWrapper_v3_0 wrp = Pools.GetWrapper(FormName.CreateMSI_v3_0) as CreateMSIWrapper_v3_0;
            if (wrp == null) return;

            // Only the list named lvShortcut is sorted; any other list wired to this handler is
            // ignored.
            if (lv.Name.Equals("lvShortcut"))
            {
                wrp.ShowSortingArrow(header, lv, propertyName, wrp.ShortcutTabWrapper.Sort);
            }
        }
    }
}
