/*
 * Single instance of the RegisterProgIdInfo install action. Name is assigned first, because the
 * neighbour lists come from searching the reference order for Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RegisterProgIdInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly RegisterProgIdInfoAction instance = new RegisterProgIdInfoAction();

        private RegisterProgIdInfoAction()
        {
            Name = "RegisterProgIdInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RegisterProgIdInfoAction Instance { get { return instance; } }
    }
}
