using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Factories
{
    /// <summary>
    /// Builds an ODBCSourceAttributeKey from its string form for the generic table base.
    /// </summary>
    class ODBCSourceAttributeIdentifierFactory : IFactory<ODBCSourceAttributeKey>
    {
        public ODBCSourceAttributeKey CreateKey(string key)
        {
            return new ODBCSourceAttributeKey(key);
        }
    }
}
