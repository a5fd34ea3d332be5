/*
 * Single instance for the StartServices install action. Its constructor sets Name first, since the
 * before and after lists are found by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class StartServicesAction : InstallExecuteSequenceActionBase
    {
        private static readonly StartServicesAction instance = new StartServicesAction();

        private StartServicesAction()
        {
            Name = "StartServices";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static StartServicesAction Instance { get { return instance; } }
    }
}
