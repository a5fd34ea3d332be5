using BusinessLayer.Configurations;

namespace PACE.Common.UI.Feedback
{
    /// <summary>
    /// Feedback the user chooses to send (Help - Support).
    /// </summary>
    public class UserFeedbackViewModel : FeedbackViewModel
    {
        /// <summary>
        /// Passes every argument unchanged to FeedbackViewModel; this class only supplies the texts
        /// and the Kind.
        /// </summary>
        public UserFeedbackViewModel(string dataFolder, string logFolder, string supportEmail, string productName, ZendeskCredentials credentials)
            : base(dataFolder, logFolder, supportEmail, productName, credentials)
        {
        }

        public override string Title
        {
            get { return "Send feedback"; }
        }

        public override string Description
        {
            get { return "Your question, problem or suggestion:"; }
        }

        protected override string Kind
        {
            get { return "Feedback"; }
        }
    }
}
