using System.Reflection;
using log4net;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public partial class CreateMSIWrapper_v3_0 : BasicWrapper
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly DispatchedObservableCollection<CommonLog> logCreateMSI = new DispatchedObservableCollection<CommonLog>();

        /// <summary>
        /// The build log of the editor, newest line first; it is cleared when a project is loaded
        /// and when a build starts.
        /// </summary>
        public DispatchedObservableCollection<CommonLog> LogCreateMSI
        {
            get { return logCreateMSI; }
        }

        /// <summary>
        /// Runs the licence step without a build (the tailoring wizard): the licence event is reset
        /// and set again by the licence step once the licence window, if it opens, is answered;
        /// LicenseFormWrapper.IsCancel then tells whether the job may go on.
        /// </summary>
        public void CheckLicense()
        {
            CheckForLicenseResetEventNewDesign.Reset();
            LicenseChecker.CheckLicense(ShowLicenseWindow);
        }
    }
}
