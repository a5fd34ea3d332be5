using System;
using System.Windows;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// The wait screen between the two snapshots of a capture: the user runs the installation
    /// and finishes it here; after a standalone snapshot it compares two snapshots instead. Its
    /// DataContext is the <see cref="WaitingForUserActionWrapper"/> that Pools gives it.
    /// </summary>
    public partial class InstallAndConfigureWindow : Window
    {
        public InstallAndConfigureWindow()
        {
            InitializeComponent();
        }

        private WaitingForUserActionWrapper Wrapper
        {
            get { return DataContext as WaitingForUserActionWrapper; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Wrapper != null)
            {
                Wrapper.WindowLoaded(sender, e);
            }
        }

        /// <summary>
        /// Capture or compare is decided anew each time the screen is shown.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue && Wrapper != null)
            {
                Wrapper.Context.OnPropertyChanged("IsSysTracer");
                Wrapper.OnPropertyChanged("WindowTitle");
            }
        }

        private void Install_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Install_PreviewDrop(object sender, DragEventArgs e)
        {
            if (Wrapper != null && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                Wrapper.DragInstallationFileCommand.Execute(e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Closing the wait screen ends the program, as its Cancel button does.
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
