/*
 * Single instance of the MsiUnpublishAssemblies install action. Name is set before the before and
 * after lists, which are both located by Name in the reference order.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class MsiUnpublishAssembliesAction : InstallExecuteSequenceActionBase
    {
        private static readonly MsiUnpublishAssembliesAction instance = new MsiUnpublishAssembliesAction();

        private MsiUnpublishAssembliesAction()
        {
            Name = "MsiUnpublishAssemblies";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static MsiUnpublishAssembliesAction Instance { get { return instance; } }
    }
}
