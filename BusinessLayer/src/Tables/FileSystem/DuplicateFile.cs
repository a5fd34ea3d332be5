/*
 * Declares the DuplicateFile table, setting only its table name.
 */
namespace BusinessLayer.Tables.FileSystem
{
    class DuplicateFile : IdentifierTable<DuplicateFileRecord>
    {
        #region Properties

        public override string TableName
        {
            get { return @"DuplicateFile"; }
        }

        #endregion
    }
}
