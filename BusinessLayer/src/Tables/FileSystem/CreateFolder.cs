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
        /// Keyed by directory; a second component for the same directory gets a key of its own,
        /// so each directory and component pair stays a row.
        /// </summary>
        public void AddRecord(
            Identifier directoryId,
            Identifier componentId)
        {
            this[ContainsKey(directoryId) && this[directoryId].Component != componentId ? NewUniqueKey(directoryId) : directoryId] = new CreateFolderRecord(
                directoryId,
                componentId);
        }

        #endregion
    }
}
