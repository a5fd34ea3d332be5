using MSILayer;
using System;

namespace BusinessLayer.Tables
{
  /// <summary>
  /// provides a common interface for tables
  /// </summary>
  internal interface ITable
  {
    #region Properties

    /// <summary>
    /// Name of the table this object stands for in the MSI database written by WriteToMSIDB.
    /// </summary>
    string TableName { get; }

    #endregion

    #region Methods

    /// <summary>
    /// Writes the table to MSI database.
    /// </summary>
    MSIERROR WriteToMSIDB(IntPtr hDatabase);

    /// <summary>
    /// Clears resources.
    /// </summary>
    void Dispose();

    #endregion
  }
}
