/*
 * Represents one CustomAction row: a key Identifier, a numeric type, and optional source and
 * target values. IsCorrectConvert checks only the source and target text against a code page.
 * WriteToMSIDB sends all four columns to DataHelper.SetData, marking Action as the key. A null
 * Source or Target is treated as an empty string in both methods.
 */
using System;
using BusinessLayer.Common.Utils;
using BusinessLayer.Tables;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc
{
    internal class CustomActionRecord : RecordBase, IRecord
    {
        /// <summary>
        /// Key field
        /// </summary>
        [NotNullable]
        public Identifier Action { get; set; }

        /// <summary>
        /// Kept as an int here and written to the database as a numeric column.
        /// </summary>
        [NotNullable]
        public int Type { get; set; }

        /// <summary>
        /// May be null; both the code-page check and the database write substitute an empty string.
        /// </summary>
        public CustomSource Source { get; set; }

        public Formatted Target { get; set; }

        public CustomActionRecord(Identifier action, int type, CustomSource source, Formatted target)
        {
            Action = action;
            Type = type;
            Source = source;
            Target = target;
        }

        public override string ToString()
        {
            return string.Format("{0}, {1}, {2}", Action, Source, Target);
        }

        /// <summary>
        /// Action and Type are not checked. Source and Target are joined and tested in one call,
        /// e.g. a null Source and Target "x" checks just "x". Joining them works because a string
        /// fits the code page only if every part of it does.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            var source = Source != null ? Source.ToString() : string.Empty;
            var target = Target != null ? Target.ToString() : string.Empty;

            var allComponents = source + target;

            if (!CodePageChecker.FitCodePage(allComponents, codePage))
            {
                return false;
            }

            return true;
        }

        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Four column descriptors, in table order. Only Action is flagged as key, which tells
            // SetData how to identify the row.
            var parameters = new[]
                                 {
                                     new DataHelper.SqlConstructor
                                         {
                                             Field = "Action",
                                             IsKey = true,
                                             Type = "Str",
                                             Value = Action.ToString()
                                         },
                                     new DataHelper.SqlConstructor
                                         {
                                             Field = "Type",
                                             IsKey = false,
                                             Type = "Num",
                                             Value = Type + ""
                                         },
                                     new DataHelper.SqlConstructor
                                         {
                                             Field = "Source",
                                             IsKey = false,
                                             Type = "Str",
                                             Value = Source != null ? Source.ToString() : string.Empty
                                         },
                                     new DataHelper.SqlConstructor
                                         {
                                             Field = "Target",
                                             IsKey = false,
                                             Type = "Str",
                                             Value = Target != null ? Target.ToString() : string.Empty
                                         },
                                 };

            // Returns the MSIERROR from SetData unchanged, so the caller decides how to handle a
            // failed write.
            return DataHelper.SetData(hDatabase, "CustomAction", parameters);
        }
    }
}
