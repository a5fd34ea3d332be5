namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// The name of a property.
    /// </summary>
    public class Property : UniqueIdentifier
    {
        public Property(string value)
            : base(value)
        {
        }
    }
}
