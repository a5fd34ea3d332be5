using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Factories
{
    /// <summary>
    /// Builds a ClassKey from its string form for the generic table base.
    /// </summary>
    internal class ClassIdentifierFactory : IFactory<ClassKey>
    {
        public ClassKey CreateKey(string key)
        {
            return new ClassKey(key);
        }
    }
}
