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
    }
}
