namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// The target of a shortcut: a feature, or formatted text such as [#File].
    /// </summary>
    public class Shortcut : UniqueIdentifier
    {
        public Shortcut(string value)
            : base(value)
        {
        }
    }
}
