/*
 * Single instance of the RemoveEnvironmentStrings install action. Name is set before the before
 * and after lists, since both are taken by locating Name in the reference order.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveEnvironmentStringsAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveEnvironmentStringsAction instance = new RemoveEnvironmentStringsAction();

        private RemoveEnvironmentStringsAction()
        {
            Name = "RemoveEnvironmentStrings";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveEnvironmentStringsAction Instance { get { return instance; } }
    }
}
