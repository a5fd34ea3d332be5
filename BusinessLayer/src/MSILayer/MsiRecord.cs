using System.Collections.Generic;

namespace MSILayer
{
    /// <summary>
    /// A row that Facade.Select read, with its fields by column name.
    /// </summary>
    public class MsiRecord
    {
        private readonly Dictionary<string, MsiField> _fields = new Dictionary<string, MsiField>();

        internal MsiRecord(IEnumerable<MsiField> fields)
        {
            foreach (var field in fields)
            {
                _fields[field.Name] = field;
            }
        }

        public MsiField this[string column]
        {
            get { return _fields[column]; }
        }
    }

    /// <summary>
    /// One field of an MsiRecord; an integer column fills IntegerData, any other StringData.
    /// </summary>
    public class MsiField
    {
        internal MsiField(string name, bool isInteger)
        {
            Name = name;
            IsInteger = isInteger;
        }

        public string Name { get; private set; }

        public bool IsInteger { get; private set; }

        public int? IntegerData { get; set; }

        public string StringData { get; set; }
    }
}
