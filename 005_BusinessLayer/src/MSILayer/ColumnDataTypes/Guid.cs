namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// A GUID, such as a component code.
    /// </summary>
    public class Guid : UniqueIdentifier
    {
        public Guid(string value)
            : base(value)
        {
        }
    }
}
