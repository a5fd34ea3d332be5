namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// The DefaultDir column of the Directory table: "target" or "target:source", each a
    /// Filename.
    /// </summary>
    public class DefaultDir
    {
        private readonly string _value;

        /// <param name="value">The column text.</param>
        public DefaultDir(string value)
            : this(value, false)
        {
        }

        /// <param name="value">The column text.</param>
        /// <param name="compressed">Whether the names are already in the "short|long" form; both forms are read alike.</param>
        public DefaultDir(string value, bool compressed)
        {
            _value = value ?? string.Empty;
            var separator = _value.IndexOf(':');
            Dir = new Filename(separator < 0 ? _value : _value.Substring(0, separator), compressed);
        }

        /// <summary>
        /// The name of the target folder.
        /// </summary>
        public Filename Dir { get; private set; }

        public override string ToString()
        {
            return _value;
        }
    }
}
