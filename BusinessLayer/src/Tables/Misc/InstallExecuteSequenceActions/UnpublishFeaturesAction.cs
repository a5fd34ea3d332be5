/*
 * Single instance of the UnpublishFeatures install action. Name is assigned first, because the
 * neighbour lists come from searching the reference order for Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnpublishFeaturesAction : InstallExecuteSequenceActionBase
    {
        private static readonly UnpublishFeaturesAction instance = new UnpublishFeaturesAction();

        private UnpublishFeaturesAction()
        {
            Name = "UnpublishFeatures";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static UnpublishFeaturesAction Instance { get { return instance; } }
    }
}
