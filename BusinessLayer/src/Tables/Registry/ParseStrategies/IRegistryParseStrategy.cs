namespace BusinessLayer.Tables.Registry.ParseStrategies
{
    /// <summary>
    /// A strategy that fills the Registry table; IApplicationStrategy hands it out.
    /// </summary>
    public interface IRegistryParseStrategy : BusinessLayer.Tables.Interfaces.IParseStrategy
    {
    }
}
