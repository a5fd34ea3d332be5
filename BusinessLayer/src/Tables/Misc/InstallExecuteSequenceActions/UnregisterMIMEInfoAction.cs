/*
 * Describes the UnregisterMIMEInfo sequence action as a single shared object, with its
 * neighbouring actions looked up by name.
 */
using MSILayer;

namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnregisterMIMEInfoAction: InstallExecuteSequenceActionBase
    {
        UnregisterMIMEInfoAction()
        {
            Name = "UnregisterMIMEInfo";
            // These lookups take Name, so it must already be set above.
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }
        static readonly UnregisterMIMEInfoAction instance = new UnregisterMIMEInfoAction();
        public static UnregisterMIMEInfoAction Instance { get { return instance; } }
    }
}
