namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// The part of the captured changes that a content dialog (IncExcForm, IncExcFormNew) edits.
    /// </summary>
    public enum DiffType
    {
        File,
        Registry,
        Service,
        Printer,
        NetworkDrive,
        NetworkCon,
        EnvVar
    }
}
