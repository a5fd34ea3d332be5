/*
 * Describes the WriteRegistryValues sequence action once for the whole program, with the actions
 * before and after it fetched by name.
 */
using MSILayer;

namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class WriteRegistryValuesAction : InstallExecuteSequenceActionBase
    {
        WriteRegistryValuesAction()
        {
            Name = "WriteRegistryValues";
            // These lookups are keyed by Name, which is why it is set first.
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }
        static readonly WriteRegistryValuesAction instance = new WriteRegistryValuesAction();
        public static WriteRegistryValuesAction Instance { get { return instance; } }
    }
}
