namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// The Source column of a custom action.
    /// </summary>
    public class CustomSource : UniqueIdentifier
    {
        public CustomSource(string value)
            : base(value)
        {
        }
    }
}
