using BusinessLayer.Configurations;

namespace PACE.Common.UI.Feedback
{
    /// <summary>
    /// The report offered after an internal error ended the program.
    /// </summary>
    public class ErrorFeedbackViewModel : FeedbackViewModel
    {
        public ErrorFeedbackViewModel(string dataFolder, string logFolder, string supportEmail, string productName, ZendeskCredentials credentials)
            : base(dataFolder, logFolder, supportEmail, productName, credentials)
        {
        }

        public override string Title
        {
            get { return "Error report"; }
        }

        public override string Description
        {
            get { return "The program has met an internal error and will close. What were you doing when it happened?"; }
        }

        protected override string Kind
        {
            get { return "Error report"; }
        }
    }
}
