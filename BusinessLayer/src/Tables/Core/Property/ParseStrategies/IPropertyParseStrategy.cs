namespace BusinessLayer.Tables.Core.Property.ParseStrategies
{
    /// <summary>
    /// A strategy that fills the Property table; IApplicationStrategy hands it out.
    /// </summary>
    public interface IPropertyParseStrategy : BusinessLayer.Tables.Interfaces.IParseStrategy
    {
    }
}
