using System.Windows.Input;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// View model for the window that asks for a new license key when the stored one no longer
    /// validates.
    /// </summary>
    public class UpdateYourLicenseWrapper : BasicWrapper
    {
        /// <summary>
        /// Opens the about box, where a new key is entered and validated.
        /// </summary>
        public ICommand EnterLicenseKeyCommand
        {
            get
            {
                return new BaseCommand(EnterLicenseKey);
            }
        }

        private void EnterLicenseKey(object args)
        {
            Pools.ShowDialog(FormName.AboutBox);
        }
    }
}
