/*
 * Dialog for the licence server address, bound to the Pools wrapper for FormName.LicServerAddress.
 * OK persists that wrapper and returns true, and Cancel returns false. Test casts the wrapper to
 * LicServerAddressWrapper and calls CheckLicense.
 */
using System.Windows;
using System.Windows.Media.Animation;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for LicServerAddress.xaml
    /// </summary>
    public partial class LicServerAddress : Window
    {
        public LicServerAddress()
        {
            InitializeComponent();
            DataContext = Pools.GetWrapper(FormName.LicServerAddress);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing through the title bar leaves DialogResult null, so it is set to false and
            // the caller sees the same result as Cancel.
            if (DialogResult == null)
            {
                DialogResult = false;
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Persist runs before DialogResult is assigned, because assigning DialogResult closes
            // the dialog.
            Pools.GetWrapper(FormName.LicServerAddress).Persist();
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void btnTest_Click(object sender, RoutedEventArgs e)
        {
            var licenseAddressWrapper = Pools.GetWrapper(FormName.LicServerAddress) as LicServerAddressWrapper;
            if (licenseAddressWrapper != null) licenseAddressWrapper.CheckLicense();
        }
    }
}
