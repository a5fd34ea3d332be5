/*
 * Shows a two-button message dialog bound to the pooled MessageBoxShow wrapper, whose timer is
 * stopped when either button is chosen. GoDefault lets code press the default button in place of
 * the user.
 */
namespace MSIGeneratorWPF
{
    using System.CodeDom.Compiler;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using MSIGeneratorWPF.BAL;
    using MSIGeneratorWPF.BAL.Wrappers;

    public partial class MessageBoxShow : Window, IComponentConnector
    {
        /// <summary>
        /// Set once a button has been handled, so GoDefault does nothing on a dialog that has
        /// already been answered.
        /// </summary>
        bool _isDone;
        public MessageBoxShow()
        {
            InitializeComponent();
            _isDone = false;

            DataContext = Pools.GetWrapper(FormName.MessageBoxShow);
        }

        private void btn1Click(object sender, RoutedEventArgs e)
        {
            // btn1 answers true and btn2 answers false; both stop the wrapper's timer before
            // closing.
            DialogResult = true;
            _isDone = true;
            (DataContext as MessageBoxShowWrapper)?.StopTimer();
            Close();
        }

        private void btn2Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            _isDone = true;
            (DataContext as MessageBoxShowWrapper)?.StopTimer();
            Close();
        }

        /// <summary>
        /// Bypass the dialog and call the "default" button
        /// </summary>
        public void GoDefault()
        {
            if (_isDone) // #13511045 - avoid generation of new MessageBoxShow window
                return;

            //get "default" button
            if (!btn1.IsDefault && !btn2.IsDefault)
            {
                if (btn1.Visibility == Visibility.Visible && btn1.IsFocused)
                {
                    btn1Click(null, null);
                }
                else if (btn2.Visibility == Visibility.Visible && btn2.IsFocused)
                {
                    btn2Click(null, null);
                }
            }
            else
            {

                // When both buttons are visible and marked default, btn1 is the one pressed.
                if (btn1.Visibility == Visibility.Visible && btn1.IsDefault)
                {
                    btn1Click(null, null);
                }
                else if (btn2.Visibility == Visibility.Visible && btn2.IsDefault)
                {
                    btn2Click(null, null);
                }
            }
        }
    }
}
