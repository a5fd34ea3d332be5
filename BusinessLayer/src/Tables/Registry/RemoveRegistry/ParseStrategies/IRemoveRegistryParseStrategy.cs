namespace BusinessLayer.Tables.Registry.RemoveRegistry.ParseStrategies
{
    /// <summary>
    /// A strategy that fills the RemoveRegistry table; IApplicationStrategy hands it out.
    /// </summary>
    public interface IRemoveRegistryParseStrategy : BusinessLayer.Tables.Interfaces.IParseStrategy
    {
    }
}
