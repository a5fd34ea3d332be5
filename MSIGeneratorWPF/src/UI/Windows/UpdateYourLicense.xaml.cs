using System.Windows;

namespace MSIGeneratorWPF.UI.Windows
{
    /// <summary>
    /// Interaction logic for UpdateYourLicense.xaml: shown at start-up when the stored license key
    /// no longer validates (it has expired, or this build is newer than the key covers). Its
    /// wrapper is UpdateYourLicenseWrapper.
    /// </summary>
    public partial class UpdateYourLicense : Window
    {
        public UpdateYourLicense()
        {
            InitializeComponent();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
