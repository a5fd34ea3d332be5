namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// Text that may hold [Property] references and other formatted fields.
    /// </summary>
    public class Formatted : UniqueIdentifier
    {
        public Formatted(string value)
            : base(value)
        {
        }

        /// <summary>
        /// Text converts to the column value; null stays null.
        /// </summary>
        public static implicit operator Formatted(string value)
        {
            return value == null ? null : new Formatted(value);
        }
    }
}
