using log4net;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.FileSystem
{
    class CreateFolder : IdentifierTable<CreateFolderRecord>
    {
        #region Properties

        public override string TableName
        {
            get { return @"CreateFolder"; }
        }

        #endregion

        #region Method

        /// <summary>
        /// Keyed by directory alone, so a second component for the same directory overwrites the
        /// first record.
        /// </summary>
        public void AddRecord(
            Identifier directoryId,
            Identifier componentId)
        {
            this[directoryId] = new CreateFolderRecord(
                directoryId,
                componentId);
        }

        #endregion
    }
}
