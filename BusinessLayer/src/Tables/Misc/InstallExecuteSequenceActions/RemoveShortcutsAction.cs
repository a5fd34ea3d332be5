/*
 * Single instance for the RemoveShortcuts install action. Its constructor sets Name first, since
 * ActionsBefore and ActionsAfter are found by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveShortcutsAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveShortcutsAction instance = new RemoveShortcutsAction();

        private RemoveShortcutsAction()
        {
            Name = "RemoveShortcuts";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveShortcutsAction Instance { get { return instance; } }
    }
}
