/*
 * Single instance of the CostFinalize install action, exposed through Instace. Name is set before
 * the before and after lists, which are looked up by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class CostFinalizeAction : InstallExecuteSequenceActionBase
    {
        private static readonly CostFinalizeAction instance = new CostFinalizeAction();

        private CostFinalizeAction()
        {
            Name = "CostFinalize";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static CostFinalizeAction Instace { get { return instance; } }
    }
}
