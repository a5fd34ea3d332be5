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

        /// <summary>
        /// Text converts to the column value; null stays null.
        /// </summary>
        public static implicit operator RegPath(string value)
        {
            return value == null ? null : new RegPath(value);
        }
    }
}
