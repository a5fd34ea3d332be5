/*
 * Single instance of the UnregisterClassInfo install action. Name is assigned first, because the
 * neighbour lists come from searching the reference order for Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnregisterClassInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly UnregisterClassInfoAction instance = new UnregisterClassInfoAction();

        private UnregisterClassInfoAction()
        {
            Name = "UnregisterClassInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static UnregisterClassInfoAction Instance { get { return instance; } }
    }
}
