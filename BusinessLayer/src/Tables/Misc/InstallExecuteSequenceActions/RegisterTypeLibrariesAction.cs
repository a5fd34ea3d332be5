/*
 * Single instance of the RegisterTypeLibraries install action. Name is assigned first, because the
 * neighbour lists come from searching the reference order for that Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RegisterTypeLibrariesAction : InstallExecuteSequenceActionBase
    {
        private static readonly RegisterTypeLibrariesAction instance = new RegisterTypeLibrariesAction();

        private RegisterTypeLibrariesAction()
        {
            Name = "RegisterTypeLibraries";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RegisterTypeLibrariesAction Instance { get { return instance; } }
    }
}
