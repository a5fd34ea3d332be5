/*
 * Supplies the advertise-sequence reference order, loaded once by the static constructor from the
 * template's AdvtExecuteSequenceActions list and shared by every subclass.
 */
using System.Collections.Generic;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc.AdvtExecuteSequenceActions
{
    public abstract class AdvtExecuteSequenceActionBase : ActionBase
    {
        private static readonly List<Identifier> list;

        static AdvtExecuteSequenceActionBase()
        {
            list = GetListFromTemplate("AdvtExecuteSequenceActions", "AdvtExecuteSequenceAction");
        }

        public override List<Identifier> ListOfActionsSuggestedbyMicrosoft { get { return list; } }
    }
}
