namespace BusinessLayer.Tables.Services.ParseStrategies
{
    /// <summary>
    /// A strategy that fills the Environment table; IApplicationStrategy hands it out.
    /// </summary>
    public interface IEnvironmentParseStrategy : BusinessLayer.Tables.Interfaces.IParseStrategy
    {
    }
}
