/*
 * Shows the pooled shortcut wrapper in a list and restores the window's saved position, size and
 * state when it initializes. When it closes, it writes that geometry back through
 * WindowsConfiguration. Save persists the wrapper and then releases the form through Pools. The
 * _isButton flag tells Window_Closed whether a button already made that release.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BusinessLayer.Configurations;
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for ShortcutList.xaml
    /// </summary>
    public partial class ShortcutList : Window
    {
        /// <summary>
        /// Set to true by the Close and Save buttons before they call Pools.Close, so that
        /// Window_Closed does not call Pools.Close a second time.
        /// </summary>
        private bool _isButton;
        /// <summary>
        /// Records whether Window_Initialized found saved geometry for this window.
        /// </summary>
        private bool _useSet;

        public ShortcutList()
        {
            try
            {
                InitializeComponent();

                // Binds to the wrapper pooled under FormName.ShortcutList, which is the same one
                // btnSave_Click persists.
                DataContext = Pools.GetWrapper(FormName.ShortcutList);

                _isButton = false;
            }
            catch (Exception ex)
            {
                // Constructor failures are shown to the user instead of being thrown to the
                // caller.
                MessageBox.Show(ex.Message);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            _isButton = true;
            Pools.Close(FormName.ShortcutList);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Geometry is looked up by the window's ToString text, the same key
                // Window_Initialized reads.
                var set =
                    WindowsConfiguration.GetWindowSet(ToString(), true);
                if (set != null)
                {
                    var str = "Normal";
                    if (WindowState == WindowState.Maximized)
                    {
                        str = "Maximized";
                    }
                    set.State = str;
                    // Negative coordinates are stored as 0; for example, a Left of -8 is saved as
                    // 0.
                    set.Left = Left > 0 ? Left : 0;
                    set.Top = Top > 0 ? Top : 0;
                    set.Height = Height;
                    set.Width = Width;
                    // Any exception while saving geometry is swallowed so the pool release below
                    // still runs.
                    WindowsConfiguration.Save();
                }
            }
            catch (Exception)
            {
            }
            if (!_isButton)
            {
                Pools.Close(FormName.ShortcutList);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            _isButton = true;
            Pools.GetWrapper(FormName.ShortcutList).Persist();
            Pools.Close(FormName.ShortcutList);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            var set =
                WindowsConfiguration.GetWindowSet(ToString());
            _useSet = set != null;
            if (!_useSet) return;

            var state = WindowState.Normal;
            // Only the exact, case-sensitive text "Maximized" restores a maximized window; any
            // other stored value gives Normal.
            if (set.State.CompareTo("Maximized") == 0)
            {
                state = WindowState.Maximized;
            }
            WindowState = state;
            // A maximized window keeps its default bounds, so the saved Left, Top and size are
            // applied only in the Normal state.
            if (state == WindowState.Maximized) return;
            Left = set.Left;
            Top = set.Top;
            Height = set.Height;
            Width = set.Width;
            // Manual placement is needed so the restored Left and Top are used instead of the
            // startup location.
            WindowStartupLocation = WindowStartupLocation.Manual;
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var box = sender as CheckBox;
            // The change spreads only if the clicked row is part of the selection. Every selected
            // Shortcut then gets the same value, so ticking one of three selected rows includes
            // all three.
            if (box != null && ListView_1.SelectedItems.Contains(box.DataContext))
            {
                foreach (Shortcut shortcut in ListView_1.SelectedItems)
                {
                    shortcut.IsIncluded = box.IsChecked.Value;
                }
            }
        }
    }
}
