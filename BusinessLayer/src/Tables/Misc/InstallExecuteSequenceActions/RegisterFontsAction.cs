/*
 * Single instance for the RegisterFonts install action. Its constructor sets Name first, since
 * ActionsBefore and ActionsAfter are found by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RegisterFontsAction : InstallExecuteSequenceActionBase
    {
        private static readonly RegisterFontsAction instance = new RegisterFontsAction();

        private RegisterFontsAction()
        {
            Name = "RegisterFonts";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RegisterFontsAction Instance { get { return instance; } }
    }
}
