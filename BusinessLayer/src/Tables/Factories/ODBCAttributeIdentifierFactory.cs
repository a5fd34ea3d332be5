using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Factories
{
    /// <summary>
    /// Builds an ODBCAttributeKey from its string form for the generic table base.
    /// </summary>
    class ODBCAttributeIdentifierFactory : IFactory<ODBCAttributeKey>
    {
        public ODBCAttributeKey CreateKey(string key)
        {
            return new ODBCAttributeKey(key);
        }
    }
}
