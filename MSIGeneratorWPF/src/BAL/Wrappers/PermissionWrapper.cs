namespace MSIGeneratorWPF.BAL.Wrappers
{
    /// <summary>
    /// The wrapper of the old editor's permissions window (FormName.Permission). That window is
    /// not in the program, so <see cref="Pools"/> creates no wrapper for it and the old editor's
    /// Permissions button, which opens the window only when its wrapper exists, does nothing.
    /// </summary>
    public class PermissionWrapper : BasicWrapper
    {
    }
}
