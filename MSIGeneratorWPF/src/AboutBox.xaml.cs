using System;
using System.Windows;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml: the product details and the licence, where a new
    /// license key is entered.
    /// </summary>
    public partial class AboutBox : Window
    {
        public AboutBox()
        {
            InitializeComponent();
            DataContext = Pools.GetWrapper(FormName.AboutBox);
        }

        /// <summary>
        /// Stores the entered key through the wrapper, which keeps it only when it validates. The
        /// window closes once the key licenses the program; otherwise it shows that the key was
        /// not accepted.
        /// </summary>
        private void btnSaveKey_Click(object sender, RoutedEventArgs e)
        {
            var aboutBoxWrapper = DataContext as AboutBoxWrapper;
            if (aboutBoxWrapper == null)
            {
                return;
            }

            if (aboutBoxWrapper.SaveLicenseKey())
            {
                spInvalidKey.Visibility = Visibility.Collapsed;
                Close();
            }
            else
            {
                spInvalidKey.Visibility = Visibility.Visible;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_1_Closed(object sender, EventArgs e)
        {
            Pools.Close(FormName.AboutBox);
        }
    }
}
