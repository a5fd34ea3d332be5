namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// A cabinet name; a name starting with # is a stream of the package.
    /// </summary>
    public class Cabinet : UniqueIdentifier
    {
        public Cabinet(string value)
            : base(value)
        {
        }
    }
}
