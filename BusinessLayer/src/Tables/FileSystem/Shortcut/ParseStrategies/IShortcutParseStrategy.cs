namespace BusinessLayer.Tables.FileSystem.Shortcut.ParseStrategies
{
    /// <summary>
    /// A strategy that fills the Shortcut table; IApplicationStrategy hands it out.
    /// </summary>
    public interface IShortcutParseStrategy : BusinessLayer.Tables.Interfaces.IParseStrategy
    {
    }
}
