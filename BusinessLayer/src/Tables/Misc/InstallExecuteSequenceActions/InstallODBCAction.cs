/*
 * Single instance of the InstallODBC install action. Name is assigned first because
 * GetActionsBefore and GetActionsAfter search by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class InstallODBCAction : InstallExecuteSequenceActionBase
    {
        private static readonly InstallODBCAction instance = new InstallODBCAction();

        private InstallODBCAction()
        {
            Name = "InstallODBC";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static InstallODBCAction Instance { get { return instance; } }
    }
}
