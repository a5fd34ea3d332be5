/*
 * Single instance of the RemoveODBC install action. Name is assigned first because
 * GetActionsBefore and GetActionsAfter search by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveODBCAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveODBCAction instance = new RemoveODBCAction();

        private RemoveODBCAction()
        {
            Name = "RemoveODBC";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveODBCAction Instance { get { return instance; } }
    }
}
