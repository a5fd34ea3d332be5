using System;
using System.Globalization;
using BusinessLayer.Common.Utils;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Services
{
    /// <summary>
    /// One ServiceInstall row: a Win32 service that the component installs.
    /// </summary>
    internal class ServiceInstallRecord : RecordBase, IRecord
    {
        [NotNullable]
        public Identifier ServiceInstall { get; set; }

        /// <summary>
        /// The name the service is registered under.
        /// </summary>
        [NotNullable]
        public Formatted Name { get; set; }

        public Formatted DisplayName { get; set; }

        /// <summary>
        /// A ServiceTypes value.
        /// </summary>
        public int ServiceType { get; set; }

        /// <summary>
        /// A StartTypes value.
        /// </summary>
        public int StartType { get; set; }

        /// <summary>
        /// An ErrorControlActions value.
        /// </summary>
        public int ErrorControl { get; set; }

        public Formatted LoadOrderGroup { get; set; }

        /// <summary>
        /// Services and groups (with a + prefix) the service depends on, each followed by [~].
        /// </summary>
        public Formatted Dependencies { get; set; }

        /// <summary>
        /// Account the service runs under; empty for LocalSystem.
        /// </summary>
        public Formatted StartName { get; set; }

        public Formatted Password { get; set; }

        /// <summary>
        /// Command line arguments passed to the service when it starts.
        /// </summary>
        public Formatted Arguments { get; set; }

        [NotNullable]
        public Identifier Component { get; set; }

        public Formatted Description { get; set; }

        public override string ToString()
        {
            return String.Format("{0} {1}", ServiceInstall, Name);
        }

        /// <summary>
        /// The text columns a user sees or types are checked against the code page.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            string text = Text(Name) + Text(DisplayName) + Text(LoadOrderGroup) + Text(Dependencies) + Text(StartName)
                          + Text(Password) + Text(Arguments) + Text(Description);

            return CodePageChecker.FitCodePage(text, codePage);
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var fields = new[]
                             {
                                 Str("ServiceInstall", ServiceInstall != null ? ServiceInstall.ToString() : string.Empty, true),
                                 Str("Name", Text(Name)),
                                 Str("DisplayName", Text(DisplayName)),
                                 Num("ServiceType", ServiceType),
                                 Num("StartType", StartType),
                                 Num("ErrorControl", ErrorControl),
                                 Str("LoadOrderGroup", Text(LoadOrderGroup)),
                                 Str("Dependencies", Text(Dependencies)),
                                 Str("StartName", Text(StartName)),
                                 Str("Password", Text(Password)),
                                 Str("Arguments", Text(Arguments)),
                                 Str("Component_", Component != null ? Component.ToString() : string.Empty),
                                 Str("Description", Text(Description))
                             };

            // Transforms pass the persist action so that the row is added, updated or deleted
            // against the base package.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "ServiceInstall", fields, PersistAction);
            }

            return DataHelper.SetData(hDatabase, "ServiceInstall", fields);
        }

        private static string Text(Formatted value)
        {
            return value != null ? value.ToString() : string.Empty;
        }

        private static DataHelper.SqlConstructor Str(string field, string value, bool isKey = false)
        {
            return new DataHelper.SqlConstructor { Field = field, IsKey = isKey, Type = DataHelper.SqlConstructor.STRING, Value = value };
        }

        private static DataHelper.SqlConstructor Num(string field, int value)
        {
            return new DataHelper.SqlConstructor
                       {
                           Field = field,
                           IsKey = false,
                           Type = DataHelper.SqlConstructor.NUMBER,
                           Value = value.ToString(NumberFormatInfo.InvariantInfo)
                       };
        }
    }
}
