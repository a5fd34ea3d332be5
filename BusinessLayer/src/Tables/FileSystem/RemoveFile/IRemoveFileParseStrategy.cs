namespace BusinessLayer.Tables.FileSystem
{
    /// <summary>
    /// A strategy that fills the RemoveFile table; IApplicationStrategy hands it out.
    /// </summary>
    public interface IRemoveFileParseStrategy : BusinessLayer.Tables.Interfaces.IParseStrategy
    {
    }
}
