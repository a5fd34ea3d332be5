/*
 * Single instance of the StopServices install action. Name is assigned first because
 * GetActionsBefore and GetActionsAfter search by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class StopServicesAction : InstallExecuteSequenceActionBase
    {
        private static readonly StopServicesAction instance = new StopServicesAction();

        private StopServicesAction()
        {
            Name = "StopServices";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static StopServicesAction Instance { get { return instance; } }
    }
}
