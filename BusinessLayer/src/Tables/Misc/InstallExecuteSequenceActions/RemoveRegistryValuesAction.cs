/*
 * Single instance of the RemoveRegistryValues install action. Name is assigned first, because the
 * neighbour lists come from searching the reference order for Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class RemoveRegistryValuesAction : InstallExecuteSequenceActionBase
    {
        private static readonly RemoveRegistryValuesAction instance = new RemoveRegistryValuesAction();

        private RemoveRegistryValuesAction()
        {
            Name = "RemoveRegistryValues";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static RemoveRegistryValuesAction Instance { get { return instance; } }
    }
}
