/*
 * Code-behind for the application settings window, whose DataContext is the AppSettings wrapper
 * taken from Pools. On Initialized it restores a saved window placement, and on Closed it writes
 * the placement back under the same key, this.ToString(). While the window is open it keeps Save
 * disabled when the list has validation errors, upper-cases typed text, and checks prefix and
 * product-name input against one pattern before handing it to the wrapper. A checkbox click also
 * sets the inclusion flag on every selected shortcut.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Text.RegularExpressions;
using MSIGeneratorWPF.BAL.Wrappers;
using MSIGeneratorWPF.BAL;
using BusinessLayer.Configurations;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for AppSettings.xaml
    /// </summary>
    public partial class AppSettings : Window
    {
        /// <summary>
        /// Failures during component setup or wrapper lookup are only shown in a message box, so
        /// the window can still be created without a DataContext.
        /// </summary>
        public AppSettings()
        {
            try
            {
                InitializeComponent();
                this.DataContext = Pools.GetWrapper(FormName.AppSettings);
            }        
            catch(Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Pools.Close(FormName.AppSettings);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                WindowsConfiguration.WindowSet portal = WindowsConfiguration.GetWindowSet(this.ToString(), true);
                if (portal != null)
                {
                    String WindowState = "Normal";

                    if (this.WindowState == System.Windows.WindowState.Maximized)
                    {
                        WindowState = "Maximized";
                    }

                    portal.State = WindowState;

                    // Negative coordinates are clamped before saving, so a Left of -8 is stored as
                    // 0.
                    portal.Left = this.Left > 0 ? this.Left : 0;
                    portal.Top = this.Top > 0 ? this.Top : 0;
                    portal.Height = this.Height;
                    portal.Width = this.Width;
                    
                    // Any exception from the lookup or the save is swallowed, so Pools.Close below
                    // still runs.
                    WindowsConfiguration.Save();
                }
            }
            catch (Exception) { }
            
            Pools.Close(FormName.AppSettings);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The wrapper is persisted before the form is closed.
            Pools.GetWrapper(FormName.AppSettings).Persist();
            Pools.Close(FormName.AppSettings);
        }



        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Fixed offsets leave room for the top and bottom panels; a window under 125 high
            // gives the list a height of zero.
            ListView_1.Height = Math.Max(0, this.ActualHeight - 125);
            ListView_1.Width = this.ActualWidth - 22;
        }

        private void HandlePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!(sender is ScrollViewer) || e.Handled)
            {
                return;
            }

            // The original event is marked handled, and a new MouseWheel event with the same delta
            // is raised with the ScrollViewer as its source.
            e.Handled = true;
            var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            eventArg.RoutedEvent = UIElement.MouseWheelEvent;
            eventArg.Source = sender;
            var parent = (Control)sender;
            parent.RaiseEvent(eventArg);
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = e.Source as TextBox;
            if (tb != null)
            {
                string newText = tb.Text.ToUpper();

                // Setting Text raises TextChanged again, but the text is already upper case on
                // that pass, so this check stops the repeat. The caret is saved and restored
                // because assigning Text moves it.
                if (newText != tb.Text)
                {
                    int iSave = tb.CaretIndex;
                    tb.Text = newText;
                    tb.CaretIndex = iSave;
                }
            }
        }

        /// <summary>
        /// Counts the validation errors currently present in the list. For example, two errors
        /// added give 2 and one removed gives 1, so Save stays disabled until the count reaches 0.
        /// </summary>
        private int listErrorCount = 0;
        private void ListView_1_Error(object sender, System.Windows.Controls.ValidationErrorEventArgs e)
        {
            if (e.Action == ValidationErrorEventAction.Added)
            {
                btnSave.IsEnabled = false;
                listErrorCount += 1;
            }
            else
            {
                listErrorCount -= 1;
                if (listErrorCount == 0)
                {
                    btnSave.IsEnabled = true;
                }
            }
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Invalid input shows the error panel and leaves the wrapper unchanged.
            if (!ValidatePrefix(txtPrefix.Text))
            {
                return;
            }

            AppSettingsWrapper wrapper = Pools.GetWrapper(FormName.AppSettings) as AppSettingsWrapper;
            if (wrapper != null)
            {
                wrapper.SetPrefix(txtPrefix.Text);
            }
        }

        /// <summary>
        /// The text must start with an uppercase letter or underscore, followed by uppercase
        /// letters, digits, underscores or dots. "APP_1.X" matches, while "1APP", "app" and the
        /// empty string do not.
        /// </summary>
        private static readonly Regex validationRegex = new Regex(@"^[A-Z_][A-Z\d_.]*$", RegexOptions.Compiled);
        private bool ValidatePrefix(string text)
        {
            bool OK = validationRegex.IsMatch(text);

            if (!OK)
            {
                gbPrefixError.Visibility = Visibility.Visible;
            }
            else
            {
                gbPrefixError.Visibility = Visibility.Collapsed;
            }
            
            return OK;
        }

        private void btnProductName_Click(object sender, RoutedEventArgs e)
        {
            // The product name uses the same pattern and the same error panel as the prefix.
            if (!ValidatePrefix(txtProductName.Text))
            {
                return;
            }

            AppSettingsWrapper wrapper = Pools.GetWrapper(FormName.AppSettings) as AppSettingsWrapper;
            if (wrapper != null)
            {
                wrapper.SetProductName(txtProductName.Text);
            }
        }

        private bool _useSet = false;

        private void Window_Initialized(object sender, EventArgs e)
        {
            WindowsConfiguration.WindowSet portal = WindowsConfiguration.GetWindowSet(this.ToString());

            _useSet = (portal != null);

            if (!_useSet)
            {
                return;
            }

            WindowState state = System.Windows.WindowState.Normal;

            // Any stored state other than "Maximized" restores as Normal.
            if (portal.State.CompareTo("Maximized") == 0)
            {
                state = System.Windows.WindowState.Maximized;
            }

            this.WindowState = state;

            if (state != System.Windows.WindowState.Maximized)
            {
                this.Left = portal.Left;
                this.Top = portal.Top;
                this.Height = portal.Height;
                this.Width = portal.Width;

                // Manual startup location is needed so that the restored Left and Top are used; it
                // is only set when the window is not maximized.
                this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            // The check state is spread to the selection only when the clicked row is one of the
            // selected items; otherwise only its own binding applies.
            if (cb != null && ListView_1.SelectedItems.Contains(cb.DataContext))
            {
                foreach (Shortcut s in ListView_1.SelectedItems)
                {
                    s.IsIncluded = cb.IsChecked.Value;
                }
            }
        }
    }
}
