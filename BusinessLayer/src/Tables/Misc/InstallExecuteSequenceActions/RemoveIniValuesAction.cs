/*
 * Single instance for the RemoveIniValues install action. Its constructor sets Name first, since
 * the before and after lists are found by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveIniValuesAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveIniValuesAction instance = new RemoveIniValuesAction();

        private RemoveIniValuesAction()
        {
            Name = "RemoveIniValues";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveIniValuesAction Instance { get { return instance; } }
    }
}
