using System;
using System.Windows;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// The editor's window to capture a new installation: by monitoring it, by snapshots before and
    /// after it, or to start a blank project. Its DataContext is the
    /// <see cref="SelectPackagingMetodWrapper"/> that Pools gives it.
    /// </summary>
    public partial class SelectPackagingMethod : Window
    {
        public SelectPackagingMethod()
        {
            InitializeComponent();
        }

        private SelectPackagingMetodWrapper Wrapper
        {
            get { return DataContext as SelectPackagingMetodWrapper; }
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Wrapper != null)
            {
                Wrapper.VisibleChange(e);
            }
        }

        /// <summary>
        /// Closing the window ends the program, as its Cancel button does.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (Wrapper != null)
            {
                Wrapper.ClosePoolCommand.Execute(null);
            }
        }
    }
}
