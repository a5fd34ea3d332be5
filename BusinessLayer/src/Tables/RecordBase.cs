using System;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Utils;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables
{
	/// <summary>
	/// Base for table records. PersistAction tells the writer whether a record is new, changed or
	/// already stored.
	/// </summary>
	public abstract class RecordBase : IRecord
	{
		public virtual RecordAction PersistAction { get; set; }

		/// <summary>
		/// Only unchanged records move to Update. A record that is already Create keeps Create.
		/// </summary>
		public void MarkRecordAsChanged()
		{
			if (PersistAction == RecordAction.Not)
			{
				PersistAction = RecordAction.Update;
			}
		}

		public abstract bool IsCorrectConvert(int codePage);

		public abstract MSIERROR WriteToMSIDB(IntPtr hDatabase);
	}
}
