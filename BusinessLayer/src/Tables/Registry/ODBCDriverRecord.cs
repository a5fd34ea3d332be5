/*
 * Holds one ODBCDriver row and writes it to an MSI database through DataHelper. The constructor
 * rejects a null driver, component or file, but accepts a null description or setup file.
 * IsCorrectConvert checks only the description against a code page. WriteToMSIDB maps the five
 * properties to string columns, with Driver as the only key, and passes PersistAction along when
 * the package is a transform.
 */
using MSILayer;
using MSILayer.ColumnDataTypes;
using BusinessLayer.MsiParser;
using System;
using BusinessLayer.Common.Utils;
using BusinessLayer.Utils;
using DataLayer;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// Record that contains all information about msi database ODBCDriverRecord record
    /// </summary>
    internal class ODBCDriverRecord : RecordBase, IRecord
    {
        #region Public fields

        /// <summary>
        /// Primary key of the row; ODBCDriver stores records under this identifier, and attributes
        /// refer to it as DataSource_.
        /// </summary>
        [NotNullable]
        public Identifier Driver { get; set; }

        [NotNullable]
        public Identifier Component_ { get; set; }

        [NotNullable]
        public string Description { get; set; }

        [NotNullable]
        public Identifier File_ { get; set; }

        /// <summary>
        /// Unlike the other columns, it carries no NotNullable mark and may stay null.
        /// </summary>
        public Identifier File_Setup { get; set; }

        #endregion

        #region Constructors
        /// <summary>
        /// Creates Instance of MSIODBCDriverRecord record
        /// </summary>
        /// <param name="driver">Key field</param>
        /// <param name="component">Component field</param>
        /// <param name="description">Description</param>
        /// <param name="file">File</param>
        /// <param name="fileSetup">FileSetup</param>
        public ODBCDriverRecord(Identifier driver, Identifier component, string description, Identifier file, Identifier fileSetup)
        {
            // The exception parameter names are the column names, not the argument names.
            if (driver == null) throw new ArgumentNullException("Driver");
            if (component == null) throw new ArgumentNullException("Component_");
            if (file == null) throw new ArgumentNullException("File_");
            Driver = driver;
            Component_ = component;
            Description = description;
            File_ = file;
            File_Setup = fileSetup;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Only Description is checked against the code page; the identifier columns are not.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            var value = Description;
            if (CodePageChecker.FitCodePage(value, codePage)) return true;
            return false;
        }
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var sqlConstructors = new[]
            {
                new DataHelper.SqlConstructor()
                {
                    // Driver is the only column flagged IsKey, and a null File_Setup is written as
                    // an empty string.
                    Field = "Driver",
                    IsKey = true,
                    Type = "Str",
					Value = Driver.ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "Component_",
                    IsKey = false,
                    Type = "Str",
                    Value = Component_.ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "Description",
                    IsKey = false,
                    Type = "Str",
                    Value = Description
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "File_",
                    IsKey = false,
                    Type = "Str",
					Value = File_.ToString()
                },
                new DataHelper.SqlConstructor()
                {
                    Field = "File_Setup",
                    IsKey = false,
                    Type = "Str",
					Value = File_Setup != null ? File_Setup.ToString() : string.Empty
                }
            };
            // For an MST, the record's PersistAction is passed on to SetData; any other package
            // type uses the overload without it.
            if (DB.PackageType == PackageType.Mst) return DataHelper.SetData(hDatabase, "ODBCDriver", sqlConstructors, PersistAction);
            return DataHelper.SetData(hDatabase, "ODBCDriver", sqlConstructors);
        }

        #endregion
    }
}
