/*
 * Provides the single shared description of the UnregisterTypeLibraries sequence action together
 * with the actions ordered around it.
 */
using MSILayer;

namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnregisterTypeLibraries : InstallExecuteSequenceActionBase
    {
        UnregisterTypeLibraries()
        {
            Name = "UnregisterTypeLibraries";

            // Both lookups use Name, so the assignment above must come first.
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }
        static readonly UnregisterTypeLibraries instance = new UnregisterTypeLibraries();
        public static UnregisterTypeLibraries Instance { get { return instance; } }
    }
}
