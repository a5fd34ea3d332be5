/*
 * Single instance of the RemoveFiles install action. Name is assigned first because
 * GetActionsBefore and GetActionsAfter search by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveFilesAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveFilesAction instance = new RemoveFilesAction();

        private RemoveFilesAction()
        {
            Name = "RemoveFiles";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveFilesAction Instance { get { return instance; } }
    }
}
