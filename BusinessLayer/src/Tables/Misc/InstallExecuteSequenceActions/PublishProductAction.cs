/*
 * Single instance for the PublishProduct install action. Its constructor sets Name first, since
 * the before and after lists are found by Name.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class PublishProductAction : InstallExecuteSequenceActionBase
    {
        private static readonly PublishProductAction instance = new PublishProductAction();

        private PublishProductAction()
        {
            Name = "PublishProduct";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static PublishProductAction Instance { get { return instance; } }
    }
}
