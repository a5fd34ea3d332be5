/*
 * Single instance for the RegisterMIMEInfo install action. Its constructor sets Name first, since
 * the before and after lists are found by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RegisterMIMEInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly RegisterMIMEInfoAction instance = new RegisterMIMEInfoAction();

        private RegisterMIMEInfoAction()
        {
            Name = "RegisterMIMEInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RegisterMIMEInfoAction Instance { get { return instance; } }
    }
}
