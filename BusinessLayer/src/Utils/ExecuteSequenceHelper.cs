using System.Collections.Generic;
using System.Linq;
using BusinessLayer.Tables.Misc;
using BusinessLayer.Tables.Misc.Interfaces;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Places standard actions into an execute sequence.
    /// </summary>
    public static class ExecuteSequenceHelper
    {
        /// <summary>
        /// Finds a sequence number for the action that keeps the suggested order: above every step
        /// of the sequence that the action must follow (its ActionsBefore) and below every step it
        /// must precede (its ActionsAfter). With steps on both sides the number in the middle is
        /// taken, else the number next to the one step found; numbers already used by other steps
        /// are skipped. For example, with RemoveFiles at 3500 and InstallFiles at 4000, RemoveFolders
        /// gets 3750. Null means there is no place: no neighbouring step is in the sequence, the
        /// neighbours are out of order, or no free number lies between them.
        /// </summary>
        public static int? SequenceOfInsertedAction(List<IExecuteSequenceRecord> records, ActionBase action)
        {
            var sequenced = records.Where(record => record.Action != null && record.Sequence.HasValue).ToList();
            int? lower = sequenced.Where(record => action.ActionsBefore.Contains(record.Action)).Max(record => record.Sequence);
            int? upper = sequenced.Where(record => action.ActionsAfter.Contains(record.Action)).Min(record => record.Sequence);
            if (lower == null && upper == null)
            {
                return null;
            }

            var used = new HashSet<int>(sequenced.Select(record => record.Sequence.Value));
            int low = lower ?? 0;
            int high = upper ?? int.MaxValue;
            if (high - low < 2)
            {
                return null;
            }

            int start;
            int step;
            if (lower.HasValue && upper.HasValue)
            {
                start = low + (high - low) / 2;
                step = 1;
            }
            else if (lower.HasValue)
            {
                start = low + 1;
                step = 1;
            }
            else
            {
                start = high - 1;
                step = -1;
            }

            // From the start number onwards within the bounds, then back the other way.
            for (int candidate = start; candidate > low && candidate < high; candidate += step)
            {
                if (!used.Contains(candidate))
                {
                    return candidate;
                }
            }
            for (int candidate = start - step; candidate > low && candidate < high; candidate -= step)
            {
                if (!used.Contains(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }
    }
}
