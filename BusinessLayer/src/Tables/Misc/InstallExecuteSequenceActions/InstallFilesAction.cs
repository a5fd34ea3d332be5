/*
 * Single instance of the InstallFiles install action. Name is assigned first because
 * GetActionsBefore and GetActionsAfter search by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class InstallFilesAction : InstallExecuteSequenceActionBase
    {
        private static readonly InstallFilesAction instance = new InstallFilesAction();

        private InstallFilesAction()
        {
            Name = "InstallFiles";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static InstallFilesAction Instance { get { return instance; } }
    }
}
