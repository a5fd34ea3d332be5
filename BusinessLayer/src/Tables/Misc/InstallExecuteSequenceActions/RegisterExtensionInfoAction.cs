/*
 * Single instance of the RegisterExtensionInfo install action. Name is assigned first, because the
 * neighbour lists come from searching the reference order for that Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RegisterExtensionInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly RegisterExtensionInfoAction instance = new RegisterExtensionInfoAction();

        private RegisterExtensionInfoAction()
        {
            Name = "RegisterExtensionInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RegisterExtensionInfoAction Instance { get { return instance; } }
    }
}
