/*
 * XML model of one table element and its columns, which can build the SQL statement that creates
 * the table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BusinessLayer.Tables.Schema
{
    [XmlRoot("table")]
    public class TableInfo
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("column")]
        public List<ColumnInfo> Columns { get; set; }

        /// <summary>
        /// Gets the Create table SQL statement on this table.
        /// </summary>
        public string CreateTableSQL
        {
            get
            {
                var primaryColumns = from fld in Columns orderby fld.Number select "`" + fld.Name + "` " + fld.SqlType;
                var primaryKeyColumns = from fld in Columns where fld.IsKey orderby fld.Number select "`" + fld.Name + "`";

				// Example: key column A of type s72 and column B of type S0 give CREATE TABLE `T`
				// (`A` CHAR(72) NOT NULL, `B` LONGCHAR PRIMARY KEY `A`). Any column with a
				// malformed type makes this throw FormatException.
				string sql= string.Format("CREATE TABLE `{0}` ({1} PRIMARY KEY {2})", Name,
					string.Join(", ", (primaryColumns.ToArray<string>())),
					string.Join(", ", (primaryKeyColumns.ToArray<string>()))
					);

                return sql;
            }
        }
    }
}
