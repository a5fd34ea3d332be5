namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// A registry key path (formatted text).
    /// </summary>
    public class RegPath : Formatted
    {
        public RegPath(string value)
            : base(value)
        {
        }
    }
}
