/*
 * Code-behind for the shortcut list that turns a column-header click into a sort request. The
 * column name comes from the column's display binding or from its template Grid's Name. The name,
 * the header and the list are then handed to the pooled CreateMSI wrapper's ShowSortingArrow,
 * together with the shortcut tab's Sort method as a delegate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.UI.MainTabs.ShortcutsAndFTAs
{
    /// <summary>
    /// Interaction logic for ShortcutsManageControl.xaml
    /// </summary>
    public partial class ShortcutsManageControl
    {
        public ShortcutsManageControl()
        {
            InitializeComponent();
        }

        private void lvShortcut_Click(object sender, RoutedEventArgs e)
        {
            var lv = sender as ListView;

            var toggleButton = e.OriginalSource as ToggleButton;
            if (toggleButton != null)
            {
                return;
            }

            var source = e.OriginalSource as GridViewColumnHeader;
            if (source == null)
            {
                return;
            }

            var header = source.Column;
            if (header == null)
            {
                return;
            }
            var binding = header.DisplayMemberBinding as Binding;
            var gridContent = header.CellTemplate?.LoadContent() as Grid;

            // Unlike the registry views, there is no fallback to the header text, so a column with
            // neither a binding nor a named template grid is never sorted.
            var columnName = string.Empty;

            if (binding != null)
            {
                columnName = binding.Path.Path;
            }
            else if (gridContent != null)
            {
                columnName = gridContent.Name;
            }

            if (string.IsNullOrEmpty(columnName))
            {
                return;
            }

            // The wrapper comes from the shared pool, and if it is absent the click is dropped.
            var createMsiWrapper = Pools.GetWrapper(FormName.CreateMSI) as CreateMSIWrapper;
            if (createMsiWrapper == null)
            {
                return;
            }

            // Only the list named "lvShortcut" is sorted; clicks from any other sender that reach
            // this handler do nothing.
            if (lv.Name.Equals("lvShortcut"))
            {
                createMsiWrapper.ShowSortingArrow(source, lv, columnName, createMsiWrapper.ShortcutTabWrapper.Sort);
            }
        }
    }
}
