using System;
using System.Windows;
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF
{
    /// <summary>
    /// The program properties of the package: the products found in the capture (or in the
    /// registry's uninstall keys) and the text boxes that ProgrammPropertiesWrapper.Persist writes
    /// into the capture file.
    /// </summary>
    public partial class ProgrammProperties : Window
    {
        public ProgrammProperties()
        {
            try
            {
                InitializeComponent();
                DataContext = Pools.GetWrapper(FormName.ProgrammProperties);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Pools.GetWrapper(FormName.ProgrammProperties).Persist();
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                // The version and language boxes must hold numbers; the window stays open.
                MessageBox.Show(ex.Message);
                return;
            }
            Pools.Close(FormName.ProgrammProperties);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Pools.Close(FormName.ProgrammProperties);
        }

        /// <summary>
        /// The old editor hides itself while the program properties are asked for before a build;
        /// it comes back when this window closes, and the build is started again from there.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Pools.Close(FormName.ProgrammProperties);
            Window createMsi;
            if (Pools.Forms.TryGetValue(FormName.CreateMSI, out createMsi) && !createMsi.IsVisible)
            {
                createMsi.Show();
            }
        }
    }
}
