namespace MsiGenerator.Configuration
{
    /// <summary>
    /// The summary information texts that the profile gives a package; an empty one leaves the
    /// template's text.
    /// </summary>
    public class ProfileSummaryInfo
    {
        public string Author { get; set; }

        public string Comments { get; set; }

        public string Keywords { get; set; }

        public string Subject { get; set; }

        public string Title { get; set; }
    }
}
