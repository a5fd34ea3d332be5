using System;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// A column of a table: its name, its place (from 1) and its type.
    /// </summary>
    public class MsiColumn
    {
        internal MsiColumn(string name, MsiDataType dataType, int index)
        {
            Name = name;
            DataType = dataType;
            Index = index;
        }

        public string Name { get; private set; }

        public int Index { get; private set; }

        public MsiDataType DataType { get; private set; }
    }

    /// <summary>
    /// The type of a column as the installer describes it (s72, I2, v0…): short and int for the
    /// integer columns, string for the others. A lower-case letter marks a column that can't be
    /// empty.
    /// </summary>
    public class MsiDataType
    {
        internal MsiDataType(string definition)
        {
            definition = definition ?? string.Empty;
            IsRequired = definition.Length > 0 && char.IsLower(definition[0]);
            var kind = definition.Length > 0 ? char.ToLowerInvariant(definition[0]) : 's';
            IsStream = kind == 'v';
            if (kind == 'i' || kind == 'j')
            {
                Type = definition.EndsWith("2") ? typeof(short) : typeof(int);
            }
            else
            {
                Type = typeof(string);
            }
        }

        public Type Type { get; private set; }

        public bool IsRequired { get; private set; }

        public bool IsStream { get; private set; }
    }
}
