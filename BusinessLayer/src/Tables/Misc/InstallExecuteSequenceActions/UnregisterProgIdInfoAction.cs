/*
 * Describes the UnregisterProgIdInfo sequence action once for the whole program, with the actions
 * before and after it fetched by name.
 */
using MSILayer;

namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnregisterProgIdInfoAction : InstallExecuteSequenceActionBase
    {
        UnregisterProgIdInfoAction()
        {
            Name = "UnregisterProgIdInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }
        /// <summary>
        /// The only instance; the constructor is private.
        /// </summary>
        static readonly UnregisterProgIdInfoAction instance = new UnregisterProgIdInfoAction();
        public static UnregisterProgIdInfoAction Instance { get { return instance; } }
    }
}
