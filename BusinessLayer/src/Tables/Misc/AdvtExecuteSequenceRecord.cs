/*
 * One AdvtExecuteSequence row: an Action key, plus an optional Condition and Sequence.
 * WriteToMSIDB sends the row to an open database handle through DataHelper.SetData, with Action as
 * the key column.
 */
using BusinessLayer.Tables.Misc.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc
{
    public class AdvtExecuteSequenceRecord : RecordBase, IExecuteSequenceRecord
    {
        public AdvtExecuteSequenceRecord(Identifier action, Condition condition, int? sequence)
        {
            Action = action;
            Condition = condition;
            Sequence = sequence;
        }

        /// <summary>
        /// Must be set before writing, because WriteToMSIDB calls Action.ToString() without a null
        /// check.
        /// </summary>
        [NotNullable]
        public Identifier Action { get; set; }

        public Condition Condition { get; set; }

        public int? Sequence { get; set; }

        /// <summary>
        /// Reports every code page as able to convert this record.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            return true;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "new(4) {System.Int32.ToString}")]
        public override MSIERROR WriteToMSIDB(System.IntPtr hDatabase)
        {
            // A null Condition or Sequence is written as an empty string. Sequence goes out as a
            // Num column, while Action and Condition go out as Str.
            DataHelper.SqlConstructor[] cons =
                {
                    new DataHelper.SqlConstructor
                    {
                        Field = "Action",
                        IsKey = true,
                        Type = "Str",
                        Value = Action.ToString(),
                    },
                    new DataHelper.SqlConstructor
                    {
                        Field = "Condition",
                        IsKey = false,
                        Type = "Str",
                        Value = Condition == null ? string.Empty : Condition.ToString(),
                    },
                    new DataHelper.SqlConstructor
                    {
                        Field = "Sequence",
                        IsKey = false,
                        Type = "Num",
                        Value = Sequence == null ? string.Empty : Sequence.ToString(),                        
                    },
                };
            // The MSIERROR from SetData is the outcome reported for this row.
            return DataHelper.SetData(hDatabase, "AdvtExecuteSequence", cons);
        }
    }
}
