/*
 * Single instance for the RemoveFolders install action. Its constructor sets Name first, since
 * ActionsBefore and ActionsAfter are found by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveFoldersAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveFoldersAction instance = new RemoveFoldersAction();

        private RemoveFoldersAction()
        {
            Name = "RemoveFolders";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveFoldersAction Instance { get { return instance; } }
    }
}
