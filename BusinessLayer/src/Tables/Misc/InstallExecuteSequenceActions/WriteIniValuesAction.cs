/*
 * Holds the one shared description of the WriteIniValues sequence action and its neighbouring
 * actions, looked up by name.
 */
using MSILayer;

namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class WriteIniValuesAction: InstallExecuteSequenceActionBase
    {
        WriteIniValuesAction()
        {
            Name = "WriteIniValues";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }
        /// <summary>
        /// The constructor is private, so Instance is the only way to get one.
        /// </summary>
        static readonly WriteIniValuesAction instance = new WriteIniValuesAction();
        public static WriteIniValuesAction Instance { get { return instance; } }
    }
}
