using System;
using BusinessLayer.Common.Utils;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Services
{
    /// <summary>
    /// One Environment row. Name carries the prefixes of the variable ("*" system variable, "=-"
    /// created on install and removed on uninstall), Value may hold "[~]" to keep the existing
    /// value before or after it.
    /// </summary>
    internal class EnvironmentRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier Environment { get; set; }

        [NotNullable]
        public string Name { get; set; }

        public string Value { get; set; }

        [NotNullable]
        public Identifier Component { get; set; }

        public EnvironmentRecord(Identifier environment, string name, string value, Identifier component)
        {
            if (environment == null) throw new ArgumentNullException("environment");
            if (name == null) throw new ArgumentNullException("name");

            Environment = environment;
            Name = name;
            Value = value;
            Component = component;
        }

        public override string ToString()
        {
            return String.Format("{0} {1}={2}", Environment, Name, Value);
        }

        /// <summary>
        /// Name and value of the variable are checked against the code page.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            return CodePageChecker.FitCodePage(Name + (Value ?? String.Empty), codePage);
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var fields = new[]
                             {
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Environment", IsKey = true, Type = DataHelper.SqlConstructor.STRING,
                                         Value = Environment.ToString()
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Name", IsKey = false, Type = DataHelper.SqlConstructor.STRING,
                                         Value = Name
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Value", IsKey = false, Type = DataHelper.SqlConstructor.STRING,
                                         Value = Value ?? string.Empty
                                     },
                                 new DataHelper.SqlConstructor
                                     {
                                         Field = "Component_", IsKey = false, Type = DataHelper.SqlConstructor.STRING,
                                         Value = (Component != null) ? Component.ToString() : string.Empty
                                     }
                             };

            // Transforms pass the persist action so that the row is added, updated or deleted
            // against the base package.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "Environment", fields, PersistAction);
            }

            return DataHelper.SetData(hDatabase, "Environment", fields);
        }
    }
}
