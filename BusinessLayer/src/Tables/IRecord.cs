using DataLayer;
using MSILayer;
using System;

namespace BusinessLayer.Tables
{
  /// <summary>
  /// Provides a common interface for records of tables
  /// </summary>
  internal interface IRecord
  {
    #region Properties

    /// <summary>
    /// Gets a value indicating that record is subject for write to MSI Database
    /// </summary>
    RecordAction PersistAction { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Determines is converting is correct
    /// </summary>
    /// <param name="codePage">code page</param>
    /// <returns>true if convert is correct</returns>
    bool IsCorrectConvert(Int32 codePage);

    /// <summary>
    /// Writes record in MSI Database
    /// </summary>
    /// <param name="hDatabase"> Handle of MSI Database </param>
    /// <returns> MSIERROR </returns>
    MSIERROR WriteToMSIDB(IntPtr hDatabase);

    /// <summary>
    /// Marks record as changed to update cab file
    /// during save.
    /// </summary>
    void MarkRecordAsChanged();

    #endregion
  }
}
