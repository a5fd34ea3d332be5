/*
 * Code-behind for a dialog about MSM items. The dialog is bound to the pooled Msm wrapper and
 * owned by the CreateMSI window. The buttons record their outcome only in three static flags on
 * MsmWrapper. The constructor clears those flags so that a previous dialog's choice cannot carry
 * over. Closing the window, whichever way it happens, removes it from the pool through
 * Pools.Close.
 */
#region Using Directives

using MSIGeneratorWPF.BAL;
using Wrappers = MSIGeneratorWPF.BAL.Wrappers;
using MessageBox = System.Windows.MessageBox;

using System;
using System.Windows;
using System.Windows.Interactivity;

using PACE.Common.Logging;

#endregion

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for Msm.xaml
    /// </summary>
    public partial class Msm : Window
    {
        public Msm()
        {
            // Any failure here, including a missing CreateMSI form in Pools.Forms, is logged and
            // shown. The window is then left partly set up instead of throwing.
            try
            {
                this.InitializeComponent();

                this.DataContext = Pools.GetWrapper( FormName.Msm );

                this.Owner = Pools.Forms[FormName.CreateMSI];

                Wrappers.MsmWrapper.DisableClicked = false;
                Wrappers.MsmWrapper.IgnoreClicked = false;
                Wrappers.MsmWrapper.ApplyClicked = false;
            }
            catch (Exception e)
            {
                Logger.Log( LogLevel.Error, e, e.Message );
                PACE.Common.MessageBox.PaceMessageBox.Show( "Error", e.Message, PACE.Common.MessageBox.PaceMessageBoxImage.Error );
            }
        }

        /// <summary>
        /// This runs for every way of closing, including the title bar. In that case all three
        /// flags stay false.
        /// </summary>
        private void WindowClosed( object sender, EventArgs e )
        {
            Pools.Close( FormName.Msm );
        }

        /// <summary>
        /// Asks for confirmation first. Only OK sets DisableClicked and closes the window; any
        /// other answer leaves the dialog open with the flags unchanged.
        /// </summary>
        private void DisableButtonClicked( object sender, RoutedEventArgs e )
        {
            var msgBox = Wrappers.MsgBoxWPFWrapper.ShowMessage(
                    BusinessLayer.Common.Messaging.Messages.GetText( "MSMPOOL_DISABLE_WARNING_TITLE" ),
                    BusinessLayer.Common.Messaging.Messages.GetText( "MSMPOOL_DISABLE_WARNING" ), false, true );

            if (msgBox.ButtonClicked == MessageBoxResult.OK)
            {
                Wrappers.MsmWrapper.DisableClicked = true;
                this.Close();
            }
        }

        /// <summary>
        /// Unlike Disable, Ignore and Apply close the window straight away, without asking for
        /// confirmation.
        /// </summary>
        private void IgnoreButtonClicked( object sender, RoutedEventArgs e )
        {
            Wrappers.MsmWrapper.IgnoreClicked = true;
            this.Close();
        }

        private void ApplyButtonClicked( object sender, RoutedEventArgs e )
        {
            Wrappers.MsmWrapper.ApplyClicked = true;
            this.Close();
        }

        /// <summary>
        /// Enables every item in the shared MsmItems list. The handler takes mouse arguments, so it
        /// is wired to a mouse event rather than a button Click.
        /// </summary>
        private void SelectAllClicked( object sender, System.Windows.Input.MouseButtonEventArgs e )
        {
            foreach (BAL.FoundMsmItem item in Wrappers.MsmWrapper.MsmItems)
            {
                item.IsEnabled = true;
            }
        }

        private void DeselectAllClicked( object sender, System.Windows.Input.MouseButtonEventArgs e )
        {
            foreach (BAL.FoundMsmItem item in Wrappers.MsmWrapper.MsmItems)
            {
                item.IsEnabled = false;
            }
        }
    }
}
