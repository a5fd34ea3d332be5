namespace BusinessLayer.Configurations
{
    /// <summary>
    /// The addresses every PACE product shows: support e-mail, online help and the evaluation
    /// page, from the app settings "SupportEmail", "HelpUrl" and "EvaluationUrl".
    /// </summary>
    public class PaceCommonConfiguration
    {
        public string SupportEmail { get; set; }

        public string HelpUrl { get; set; }

        public string EvaluationUrl { get; set; }
    }
}
