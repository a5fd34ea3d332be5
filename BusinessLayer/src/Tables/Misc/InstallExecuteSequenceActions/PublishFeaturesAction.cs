/*
 * Single instance for the PublishFeatures install action. Its constructor sets Name first, since
 * the before and after lists are found by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class PublishFeaturesAction : InstallExecuteSequenceActionBase
    {
        private static readonly PublishFeaturesAction instance = new PublishFeaturesAction();

        private PublishFeaturesAction()
        {
            Name = "PublishFeatures";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static PublishFeaturesAction Instance { get { return instance; } }
    }
}
