/*
 * Holds CustomAction table rows keyed by Identifier. Each new row gets a key from NewUniqueKey
 * seeded with fromName. Both AddRecord overloads wrap source in CustomSource and target in
 * Formatted, store the record, and return the generated key for callers to reference. They differ
 * only in whether source is an Identifier or a string.
 */
using BusinessLayer.Common.Utils;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc
{
    internal class CustomAction : IdentifierTable<CustomActionRecord>
    {
        public override string TableName
        {
            get { return "CustomAction"; }
        }

        public Identifier AddRecord(string fromName, int type, Identifier source, string target)
        {
            var generatedKey = NewUniqueKey(fromName);
            var newRecord = new CustomActionRecord(generatedKey, type, new CustomSource(source.ToString()), new Formatted(target));
            Add(generatedKey, newRecord);
            return generatedKey;
        }

        public Identifier AddRecord(string fromName, int type, string source, string target)
        {
            var generatedKey = NewUniqueKey(fromName);
            var newRecord = new CustomActionRecord(generatedKey, type, new CustomSource(source), new Formatted(target));
            Add(generatedKey, newRecord);
            return generatedKey;
        }
    }
}
