using System;
using System.ComponentModel;
using System.Windows;
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// The home screen. Its DataContext is the <see cref="SelectModeWrapper"/> that Pools gives
    /// it; each button runs one of the wrapper's commands.
    /// </summary>
    public partial class StartScreenWindow : Window
    {
        public StartScreenWindow()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private SelectModeWrapper Wrapper
        {
            get { return DataContext as SelectModeWrapper; }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SelectModeWrapper oldWrapper = e.OldValue as SelectModeWrapper;
            if (oldWrapper != null)
            {
                oldWrapper.PropertyChanged -= Wrapper_PropertyChanged;
            }
            if (Wrapper != null)
            {
                Wrapper.PropertyChanged += Wrapper_PropertyChanged;
            }
            ShowInfo();
        }

        /// <summary>
        /// The wrapper's Info is a message id; the panel shows its text.
        /// </summary>
        private void Wrapper_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Info")
            {
                ShowInfo();
            }
        }

        private void ShowInfo()
        {
            tbInfo.Text = Wrapper == null ? string.Empty : Messages.GetText(Wrapper.Info);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Wrapper != null)
            {
                Wrapper.SelectModeNewFormIsLoadedCommand.Execute(null);
            }
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Wrapper != null)
            {
                Wrapper.VisibleChange(e);
            }
        }

        /// <summary>
        /// Closing the home screen ends the program, as its Close button does.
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
