namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// The languages of the user interface. The settings windows offer the names and store the
    /// chosen one in GeneralConfiguration.CurrentUICulture; "English" is en-US, "German" de-DE.
    /// </summary>
    public enum Language
    {
        English,
        German
    }
}
