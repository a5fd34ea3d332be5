/*
 * Hosts the include/exclude window and binds it to the wrapper that Pools returns for this form.
 * Save persists that wrapper and then calls Pools.Close, while Cancel only calls Pools.Close. Any
 * other way of closing the window reaches Pools.Close through the Closed handler. Checking a tree
 * checkbox checks its ancestor tree items as well.
 */
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TreeViewItem = System.Windows.Controls.TreeViewItem;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for IncExcForm.xaml
    /// </summary>
    public partial class IncExcForm : Window
    {
        public IncExcForm()
        {
            try
            {
                InitializeComponent();

                DataContext = Pools.GetWrapper(FormName.IncExcForm);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Either button sets this, so Window_Closed does not call Pools.Close a second time.
        /// </summary>
        private bool _isButton = false;

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _isButton = true;
            Pools.Close(FormName.IncExcForm);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            _isButton = true;
            Pools.GetWrapper(FormName.IncExcForm).Persist();
            Pools.Close(FormName.IncExcForm);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (!_isButton)
                Pools.Close(FormName.IncExcForm);
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Only checkboxes whose Tag holds their TreeViewItem take part; any other source is
            // ignored.
            var ch = e.OriginalSource as CheckBox;
            if (ch == null)
                return;
            var ti = ch.Tag as TreeViewItem;
            if (ti == null)
                return;

            var pi = GetParentTreeViewItem(ti);

            // Checks each unchecked ancestor's header in turn, and stops at the first ancestor
            // already checked or at the root.
            while (pi != null)
            {
                var tv = (BAL.TreeViewItem)pi.Header;
                var check = tv.IsChecked;
                if (!check)
                {
                    var iew = Pools.GetWrapper(FormName.IncExcForm) as IncExcFormWrapper;

                    // IsUpChecked is true only while an ancestor is being checked here, and is
                    // reset afterwards.
                    if (iew != null)
                        iew.IsUpChecked = true;

                    tv.IsChecked = true;

                    pi = GetParentTreeViewItem(pi);

                    if (iew != null)
                        iew.IsUpChecked = false;
                }
                else
                    pi = null;
            }
        }

        /// <summary>
        /// Recurses through VisualTreeHelper.GetParent until it meets a TreeViewItem, and returns
        /// null once the visual root is passed.
        /// </summary>
        private static TreeViewItem GetParentTreeViewItem(DependencyObject item)
        {
            if (item != null)
            {
                var parent = VisualTreeHelper.GetParent(item);

                var parentItem = parent as TreeViewItem;

                return parentItem ?? GetParentTreeViewItem(parent);
            }

            return null;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the scroll viewer's height tied to the window's actual height, less a fixed
            // amount.
            ScrollViewer_1.Height = ActualHeight - 102;
        }
    }
}
