/*
 * Sets the visibility of a tree item's expander button as a side effect of conversion, and always
 * returns null. The button is shown only when the item's header has at least one child whose diff
 * node is a directory.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using MSIGeneratorWPF.BAL;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using MSIGeneratorWPF.Utils;

namespace MSIGeneratorWPF.Converters
{
    public class VcExpanderVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any value that is not a TreeViewItem, has a header of another type, or lacks a
            // ToggleButton named "Expander" is left untouched.
            var treeViewItem = value as TreeViewItem;

            if (treeViewItem == null)
                return null;

            //tree item wrapper with diff branch
            var item = treeViewItem.Header as TreeViewItemShortNew;
            if (item == null)
                return null;

            var expander = FindFrameworkElementHelper.FindChild<ToggleButton>(treeViewItem, "Expander");
            if (expander == null)
                return null;

            if (item.Children != null && item.Children.Any(el => el.DiffFileNode.ItemType == BusinessLayer.TreeProcessing.ImportExport.TNode.NodeType.Directory
                          || el.DiffFileNode.ItemType == BusinessLayer.TreeProcessing.ImportExport.TNode.NodeType.Directory))
            {
                expander.Visibility = Visibility.Visible;
            }
            else
            {
                // Hidden rather than Collapsed keeps the button's space, so items with and without
                // an expander stay aligned. A null or empty child list also ends up here.
                expander.Visibility = Visibility.Hidden;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
