namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// An Identifier column value, such as a table key. Identifiers compare by their text, case
    /// sensitively, so they can be dictionary keys.
    /// </summary>
    public class Identifier
    {
        public static readonly Identifier TARGETDIR = new Identifier("TARGETDIR");
        public static readonly Identifier INSTALLDIR = new Identifier("INSTALLDIR");

        /// <summary>
        /// The empty identifier: an empty column.
        /// </summary>
        public static readonly Identifier NULL = new Identifier(string.Empty);

        private readonly string _value;

        public Identifier(string value)
            : this(value, false)
        {
        }

        /// <param name="value">The text of the identifier.</param>
        /// <param name="isKey">Whether the identifier is the key of its row.</param>
        public Identifier(string value, bool isKey)
            : this(value, string.Empty, isKey)
        {
        }

        /// <param name="value">The text of the identifier.</param>
        /// <param name="defaultValue">The text taken when value is null.</param>
        public Identifier(string value, string defaultValue)
            : this(value, defaultValue, false)
        {
        }

        /// <param name="value">The text of the identifier.</param>
        /// <param name="defaultValue">The text taken when value is null.</param>
        /// <param name="isKey">Whether the identifier is the key of its row.</param>
        public Identifier(string value, string defaultValue, bool isKey)
        {
            _value = value ?? defaultValue ?? string.Empty;
            IsKey = isKey;
        }

        public bool IsKey { get; private set; }

        public static implicit operator Identifier(string value)
        {
            return value == null ? null : new Identifier(value);
        }

        /// <summary>
        /// The text of the identifier, so that an identifier can be passed where a name is
        /// expected.
        /// </summary>
        public static implicit operator string(Identifier value)
        {
            return ReferenceEquals(value, null) ? null : value._value;
        }

        public static bool operator ==(Identifier left, Identifier right)
        {
            return ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && left.Equals(right));
        }

        public static bool operator !=(Identifier left, Identifier right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Identifier;
            return !ReferenceEquals(other, null) && string.Equals(_value, other._value);
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
