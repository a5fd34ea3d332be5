/*
 * Describes the WriteEnvironmentStrings sequence action as one shared object, with the actions
 * before and after it found by name.
 */
using MSILayer;

namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class WriteEnvironmentStringsAction: InstallExecuteSequenceActionBase
    {
        WriteEnvironmentStringsAction()
        {
            Name = "WriteEnvironmentStrings";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }
        /// <summary>
        /// Built once, when the class is first used; the private constructor allows no other
        /// instance.
        /// </summary>
        static readonly WriteEnvironmentStringsAction instance = new WriteEnvironmentStringsAction();
        public static WriteEnvironmentStringsAction Instance { get { return instance; } }
    }
}
