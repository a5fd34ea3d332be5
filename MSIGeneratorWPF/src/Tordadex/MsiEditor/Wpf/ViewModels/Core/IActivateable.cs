namespace Tordadex.MsiEditor.Wpf.ViewModels.Core
{
    /// <summary>
    /// A view-model that starts its work when its view is shown.
    /// </summary>
    public interface IActivateable
    {
        void Activate();
    }
}
