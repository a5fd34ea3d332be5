namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The view-model of the window that picks a shortcut's icon (FormName.SelectIcon).
    /// </summary>
    public class SelectIconWrapper : BasicWrapper
    {
    }
}
