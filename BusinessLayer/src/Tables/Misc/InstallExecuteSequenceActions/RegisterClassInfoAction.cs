/*
 * Single instance of the RegisterClassInfo install action. Name is assigned first, because the
 * neighbour lists come from searching the reference order for Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RegisterClassInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly RegisterClassInfoAction instance = new RegisterClassInfoAction();

        private RegisterClassInfoAction()
        {
            Name = "RegisterClassInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RegisterClassInfoAction Instance { get { return instance; } }
    }
}
