using System;
using System.Collections.Generic;
using System.Linq;
using MSILayer;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// Read-only view of the tables of an MSI or MSM file. Tables are read when first asked for.
    /// </summary>
    public class Msi
    {
        private readonly Dictionary<string, MsiTable> _tables = new Dictionary<string, MsiTable>(StringComparer.OrdinalIgnoreCase);
        private List<string> _tableNames = new List<string>();

        public string FileName { get; private set; }

        /// <summary>
        /// Opens the package and lists its tables; throws when it cannot be opened.
        /// </summary>
        public void Load(string fileName)
        {
            FileName = fileName;
            _tables.Clear();
            using (var facade = Facade.CreateFacade(fileName, true))
            {
                if (facade == null)
                {
                    throw new InvalidOperationException(string.Format("Cannot open the package {0}.", fileName));
                }

                _tableNames = facade.Select("_Tables", null).Select(row => row["Name"].StringData).ToList();
            }
        }

        /// <summary>
        /// The table by name, in any case; null when the package has no such table.
        /// </summary>
        public MsiTable GetTable(string name)
        {
            MsiTable table;
            if (_tables.TryGetValue(name, out table))
            {
                return table;
            }

            var tableName = _tableNames.FirstOrDefault(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));
            if (tableName == null)
            {
                return null;
            }

            using (var facade = Facade.CreateFacade(FileName, true))
            {
                table = new MsiTable(tableName, facade);
            }
            _tables[tableName] = table;
            return table;
        }
    }
}
