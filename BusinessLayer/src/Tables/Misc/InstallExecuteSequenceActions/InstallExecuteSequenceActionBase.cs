/*
 * Supplies the install-sequence reference order, read once by the static constructor from the
 * template's InstallExecuteSequenceActions list and shared by all subclasses.
 */
using System.Collections.Generic;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public abstract class InstallExecuteSequenceActionBase : ActionBase
    {
        private static readonly List<Identifier> list;

        static InstallExecuteSequenceActionBase()
        {
            list = GetListFromTemplate("InstallExecuteSequenceActions", "InstallExecuteSequenceAction");
        }

        public override List<Identifier> ListOfActionsSuggestedbyMicrosoft { get { return list; } }
    }
}
