/*
 * Holds the single shared description of the UnregisterExtensionInfo sequence action, including
 * the actions ordered before and after it.
 */
using MSILayer;

namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnregisterExtensionInfoAction: InstallExecuteSequenceActionBase
    {
        UnregisterExtensionInfoAction()
        {
            Name = "UnregisterExtensionInfo";
            // Name is set first because both lookups are keyed by it.
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }
        static readonly UnregisterExtensionInfoAction instance = new UnregisterExtensionInfoAction();
        public static UnregisterExtensionInfoAction Instance { get { return instance; } }
    }
}
