/*
 * Single instance for the CreateShortcuts install action. Its constructor sets Name first, since
 * the before and after lists are found by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class CreateShortcutsAction : InstallExecuteSequenceActionBase
    {
        private static readonly CreateShortcutsAction instance = new CreateShortcutsAction();

        private CreateShortcutsAction()
        {
            Name = "CreateShortcuts";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static CreateShortcutsAction Instance { get { return instance; } }
    }
}
