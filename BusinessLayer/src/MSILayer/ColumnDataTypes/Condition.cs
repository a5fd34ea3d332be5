namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// A conditional expression.
    /// </summary>
    public class Condition : UniqueIdentifier
    {
        public Condition(string value)
            : base(value)
        {
        }
    }
}
