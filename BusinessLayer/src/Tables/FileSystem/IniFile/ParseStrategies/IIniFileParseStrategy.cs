namespace BusinessLayer.Tables.FileSystem.IniFile.ParseStrategies
{
    /// <summary>
    /// A strategy that fills the IniFile table; IApplicationStrategy hands it out.
    /// </summary>
    public interface IIniFileParseStrategy : BusinessLayer.Tables.Interfaces.IParseStrategy
    {
    }
}
