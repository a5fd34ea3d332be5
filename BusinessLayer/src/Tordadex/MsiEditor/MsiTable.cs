using System;
using System.Collections.Generic;
using MSILayer;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The columns and rows of one table.
    /// </summary>
    public class MsiTable
    {
        internal MsiTable(string name, Facade facade)
        {
            Name = name;
            Columns = new MsiColumnCollection();
            Rows = new List<MsiRow>();

            IntPtr view;
            if (MSIAPI.MsiDatabaseOpenView(facade.Handle, string.Format("SELECT * FROM `{0}`", name), out view) != MSIERROR.ERROR_SUCCESS)
            {
                return;
            }

            IntPtr names, types;
            MSIAPI.MsiViewGetColumnInfo(view, 0, out names);
            MSIAPI.MsiViewGetColumnInfo(view, 1, out types);
            var count = MSIAPI.MsiRecordGetFieldCount(names);
            for (uint i = 1; i <= count; i++)
            {
                Columns.Add(new MsiColumn(Facade.GetString(names, i), new MsiDataType(Facade.GetString(types, i)), (int)i));
            }
            MSIAPI.MsiCloseHandle(names);
            MSIAPI.MsiCloseHandle(types);

            if (MSIAPI.MsiViewExecute(view, IntPtr.Zero) == MSIERROR.ERROR_SUCCESS)
            {
                IntPtr record = IntPtr.Zero;
                while (MSIAPI.MsiViewFetch(view, ref record) == MSIERROR.ERROR_SUCCESS)
                {
                    Rows.Add(new MsiRow(Columns, record));
                    MSIAPI.MsiCloseHandle(record);
                }
                MSIAPI.MsiViewClose(view);
            }
            MSIAPI.MsiCloseHandle(view);
        }

        public string Name { get; private set; }

        public MsiColumnCollection Columns { get; private set; }

        public List<MsiRow> Rows { get; private set; }
    }

    /// <summary>
    /// The columns of a table by name; an unknown name throws KeyNotFoundException.
    /// </summary>
    public class MsiColumnCollection : List<MsiColumn>
    {
        public MsiColumn this[string name]
        {
            get
            {
                var column = Find(item => item.Name == name);
                if (column == null)
                {
                    throw new KeyNotFoundException(string.Format("The table has no column {0}.", name));
                }

                return column;
            }
        }
    }
}
