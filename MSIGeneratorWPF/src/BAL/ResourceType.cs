namespace MSIGeneratorWPF.BAL
{
    /// <summary>
    /// What an exclusion list item applies to. The lower-case names are the "resource" values of
    /// the items of an .exl file, which the snapshot filters select by.
    /// </summary>
    public enum ResourceType
    {
        Directory,
        File,
        Registry,
        Variable,
        NetworkDrive,
        NetworkConnection,
        Service,
        Printer
    }
}
