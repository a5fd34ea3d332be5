namespace BusinessLayer.Configurations
{
    /// <summary>
    /// The support desk account that feedback is sent to: the desk's address and the user and
    /// API token to sign in with (app settings "ZendeskUrl", "ZendeskUser", "ZendeskToken").
    /// Incomplete credentials mean feedback goes by e-mail.
    /// </summary>
    public class ZendeskCredentials
    {
        public string Url { get; set; }

        public string User { get; set; }

        public string Token { get; set; }

        public bool IsComplete
        {
            get { return !string.IsNullOrEmpty(Url) && !string.IsNullOrEmpty(User) && !string.IsNullOrEmpty(Token); }
        }
    }
}
