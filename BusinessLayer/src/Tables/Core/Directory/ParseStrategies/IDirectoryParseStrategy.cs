namespace BusinessLayer.Tables.Core.Directory.ParseStrategies
{
    /// <summary>
    /// A strategy that fills the Directory table; IApplicationStrategy hands it out.
    /// </summary>
    public interface IDirectoryParseStrategy : BusinessLayer.Tables.Interfaces.IParseStrategy, BusinessLayer.Tables.Interfaces.IParseMsiStrategy
    {
    }
}
