namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// A GUID, such as a component code.
    /// </summary>
    public class Guid : UniqueIdentifier
    {
        /// <summary>
        /// A new GUID in the registry form that the tables use, such as
        /// "{0F2D5E1A-...}".
        /// </summary>
        public Guid()
            : this(System.Guid.NewGuid().ToString("B").ToUpperInvariant())
        {
        }

        public Guid(string value)
            : base(value)
        {
        }
    }
}
