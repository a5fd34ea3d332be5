namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// A file version (major.minor.build.revision) or a language-neutral name.
    /// </summary>
    public class Version : UniqueIdentifier
    {
        public Version(string value)
            : base(value)
        {
        }
    }
}
