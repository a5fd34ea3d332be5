/*
 * Single instance of MsiPublishAssemblies for the install sequence. Name is set before the
 * neighbour lookups, because both locate the action by its Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class MsiPublishAssembliesAction : InstallExecuteSequenceActionBase
    {
        private static readonly MsiPublishAssembliesAction instance = new MsiPublishAssembliesAction();

        private MsiPublishAssembliesAction()
        {
            Name = "MsiPublishAssemblies";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static MsiPublishAssembliesAction Instance { get { return instance; } }
    }
}
