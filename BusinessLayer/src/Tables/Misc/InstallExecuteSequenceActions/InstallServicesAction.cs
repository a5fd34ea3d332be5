/*
 * Single instance for the InstallServices install action. Its constructor sets Name first, since
 * ActionsBefore and ActionsAfter are found by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class InstallServicesAction : InstallExecuteSequenceActionBase
    {
        private static readonly InstallServicesAction instance = new InstallServicesAction();

        private InstallServicesAction()
        {
            Name = "InstallServices";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static InstallServicesAction Instance { get { return instance; } }
    }
}
