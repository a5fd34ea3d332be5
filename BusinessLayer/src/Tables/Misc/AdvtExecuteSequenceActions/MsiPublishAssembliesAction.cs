/*
 * Single instance of the MsiPublishAssemblies action for the advertise sequence. Name is set
 * before the neighbour lookups because both find the action by Name.
 */
namespace BusinessLayer.Tables.Misc.AdvtExecuteSequenceActions
{
    public class MsiPublishAssembliesAction : AdvtExecuteSequenceActionBase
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
