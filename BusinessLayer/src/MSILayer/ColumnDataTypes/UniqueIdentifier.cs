namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// A column value held as the text that is written to the column; the base of the text
    /// column types. Values are equal when their texts are.
    /// </summary>
    public class UniqueIdentifier
    {
        private readonly string _value;

        public UniqueIdentifier(string value)
        {
            _value = value ?? string.Empty;
        }

        public override string ToString()
        {
            return _value;
        }

        public override bool Equals(object obj)
        {
            var other = obj as UniqueIdentifier;
            return other != null && other.GetType() == GetType() && string.Equals(_value, other._value);
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }
    }
}
