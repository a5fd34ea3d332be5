/*
 * Single instance for the CreateFolders install action. Its constructor sets Name first, since
 * ActionsBefore and ActionsAfter are found by that Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class CreateFoldersAction : InstallExecuteSequenceActionBase
    {
        private static readonly CreateFoldersAction instance = new CreateFoldersAction();

        private CreateFoldersAction()
        {
            Name = "CreateFolders";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static CreateFoldersAction Instance { get { return instance; } }
    }
}
