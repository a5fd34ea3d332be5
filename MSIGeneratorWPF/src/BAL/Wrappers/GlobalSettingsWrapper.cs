using BusinessLayer;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// A wrapper for the command line window.
    /// </summary>
    public class GlobalSettingsWrapper : Wrapper
    {
        /// <summary>
        /// constructor
        /// </summary>
        public GlobalSettingsWrapper()
        {
        }

        /// <summary>
        /// Reads and writes the shared default company name directly, so every holder of that
        /// configuration sees a change at once.
        /// </summary>
        public string CompanyName
        {
            get { return BusinessLayer.Configurations.AppVConfiguration.DefaultCompanyName; }
            set
            {
                BusinessLayer.Configurations.AppVConfiguration.DefaultCompanyName = value;
                // Raises the change notice before the persisted notice, so bindings update before
                // listeners react to the save.
                OnPropertyChanged("CompanyName");
                InvokePersisted(null);
            }
        }

        /// <summary>
        /// Checks the data against this wrapper to see if it could have been created by this wrapper.
        /// </summary>
        /// <param name="paramName"></param>
        /// <param name="data"></param>
        /// <returns>true/false</returns>
        public override bool IsMatch(string paramName, string data)
        {
            // Always false, so this wrapper never claims any parameter name or data.
            return false;
        }

        /// <summary>
        /// does nothing
        /// </summary>
        protected override void InternalPersist()
        {
        }
    }
}
