/*
 * Single instance for the DeleteServices install action. Name has to be set first, because the
 * neighbour lists are located by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class DeleteServicesAction : InstallExecuteSequenceActionBase
    {
        private static readonly DeleteServicesAction instance = new DeleteServicesAction();

        private DeleteServicesAction()
        {
            Name = "DeleteServices";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static DeleteServicesAction Instance { get { return instance; } }
    }
}
