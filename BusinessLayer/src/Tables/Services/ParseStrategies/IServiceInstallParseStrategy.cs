namespace BusinessLayer.Tables.Services.ParseStrategies
{
    /// <summary>
    /// A strategy that fills the ServiceInstall table; IApplicationStrategy hands it out.
    /// </summary>
    public interface IServiceInstallParseStrategy : BusinessLayer.Tables.Interfaces.IParseStrategy
    {
    }
}
