namespace Tordadex.MsiEditor.Wpf.ViewModels.Core
{
    /// <summary>
    /// The data that the steps of one wizard share; each wizard derives its own.
    /// </summary>
    public abstract class WizardBaseContext
    {
    }
}
