/*
 * Abstract base for tables keyed by Identifier, using IdentifierFactory to build those keys.
 */
using BusinessLayer.Tables.Factories;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables
{
    internal abstract class IdentifierTable<TValue> : TableBase<Identifier, TValue, IdentifierFactory> where TValue : IRecord
    {
    }
}
