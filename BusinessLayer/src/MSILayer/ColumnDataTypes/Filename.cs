namespace MSILayer.ColumnDataTypes
{
    /// <summary>
    /// A Filename column value: a name, or "short|long" where the long name does not fit 8.3.
    /// </summary>
    public class Filename
    {
        /// <param name="value">The name, or the "short|long" pair.</param>
        /// <param name="compressed">Whether the text is already in the column's "short|long" form; both forms are read alike.</param>
        /// <param name="persistent">Whether the name belongs to a row that stays in the package; it does not change the name.</param>
        public Filename(string value, bool compressed = false, bool persistent = false)
        {
            value = value ?? string.Empty;
            var separator = value.IndexOf('|');
            IsShort = separator >= 0;
            Short = IsShort ? value.Substring(0, separator) : value;
            Long = IsShort ? value.Substring(separator + 1) : value;
        }

        /// <summary>
        /// Whether the value holds a separate short name.
        /// </summary>
        public bool IsShort { get; private set; }

        public string Short { get; private set; }

        public string Long { get; private set; }

        /// <summary>
        /// The name used in paths: the long name.
        /// </summary>
        public string PathName
        {
            get { return Long; }
        }

        public override string ToString()
        {
            return IsShort ? Short + "|" + Long : Long;
        }
    }
}
