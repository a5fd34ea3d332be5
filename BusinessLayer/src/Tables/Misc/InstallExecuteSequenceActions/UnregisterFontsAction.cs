/*
 * Holds the one shared description of the UnregisterFonts sequence action and the actions the base
 * class lists before and after it.
 */
using MSILayer;

namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnregisterFontsAction: InstallExecuteSequenceActionBase
    {
        UnregisterFontsAction()
        {
            Name = "UnregisterFonts";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }
        /// <summary>
        /// The constructor is private, so this instance is the only one.
        /// </summary>
        static readonly UnregisterFontsAction instance = new UnregisterFontsAction();
        public static UnregisterFontsAction Instance { get { return instance; } }
    }
}
